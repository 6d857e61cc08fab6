// Stand-in for the game's classes that the plug-in uses: the fields it reads and the methods it calls
// or patches. The game itself (combat, AI, networking) is not rebuilt.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public readonly record struct ZDOID(long m_id);

public class ZNetView : MonoBehaviour
{
    private static long s_lastId;
    private bool m_valid;
    internal ZDOID m_zdoid;

    private void Awake()
    {
        m_zdoid = new ZDOID(++s_lastId);
        m_valid = true;
    }

    public bool IsValid() => m_valid;

    public void Destroy()
    {
        m_valid = false;
        Destroy(gameObject);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);
}

public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius;
    public bool m_enabled;
    public int m_flashCount;

    private void Awake()
    {
        m_allAreas.Add(this);
    }

    private void FlashShield(bool flag)
    {
        m_flashCount++;
    }
}

public class Projectile : MonoBehaviour
{
    public Character m_owner;

    // Patched by the plug-in, so never inlined.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
    }
}

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        Monsters
    }

    public Faction m_faction = Faction.Monsters;
    public bool m_tamed;

    // Patched by the plug-in, so never inlined.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt)
    {
    }

    public virtual bool IsPlayer() => false;

    public bool IsTamed() => m_tamed;

    public ZDOID GetZDOID() => GetComponent<ZNetView>()?.m_zdoid ?? default;
}

public class Player : Character
{
    public override bool IsPlayer() => true;
}

public class BaseAI : MonoBehaviour
{
    public Character m_target;

    private void ResetTarget()
    {
        m_target = null;
    }
}
