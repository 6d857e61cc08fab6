// The start: plays the loader's part (adds the plug-in, so its Awake runs) and the game's part (a
// scene, a ward, projectiles, creatures, fixed ticks), then prints what became of each.
using System;
using UnityEngine;
using ValheimHostileBarrier;

// Builds a small scene by hand and ticks it. Adding HostileBarrierMod first runs its Awake before
// any game object exists. A ZNetScene holding the vfx_stagger prefab, one ward of radius 10 at the
// origin, three projectiles at x 4, -6 and 40, and four creatures follow. Each of three ticks
// moves Time.time on by 0.02 s and calls FixedUpdate and CustomFixedUpdate directly, because
// nothing in this UnityEngine calls them on its own.
new GameObject("BepInEx_Manager").AddComponent<HostileBarrierMod>();

Spawn<ZNetScene>("_NetScene", 0f).m_prefabs.Add(new GameObject("vfx_stagger"));
PrivateArea ward = Spawn<PrivateArea>("ward", 0f);
ward.m_radius = 10f;
ward.m_enabled = true;

Projectile networked = Spawn<Projectile>("arrow (networked, inside)", 4f);
networked.gameObject.AddComponent<ZNetView>();
Projectile[] projectiles = { networked, Spawn<Projectile>("bolt (local, inside)", -6f), Spawn<Projectile>("arrow (outside)", 40f) };

Character player = Spawn<Player>("player", 2f);
// At (3, 4) this creature is 5 from the ward's centre, well inside its radius of 10.
Character withBody = Spawn<Character>("hostile with Rigidbody", 3f, 4f);
withBody.gameObject.AddComponent<Rigidbody>();
Character tamed = Spawn<Character>("tamed", -3f);
tamed.m_tamed = true;
Character[] creatures = { withBody, Spawn<Character>("hostile without Rigidbody", -5f), player, tamed };
foreach (Character creature in creatures)
{
    creature.gameObject.AddComponent<ZNetView>();
    // Every creature targets the player, so the output shows whose target was reset.
    creature.gameObject.AddComponent<BaseAI>().m_target = player;
}

for (int tick = 0; tick < 3; tick++)
{
    Time.time += 0.02f;
    foreach (Projectile projectile in projectiles)
    {
        // A destroyed projectile tests false here, so it is skipped on later ticks.
        if (projectile.gameObject)
        {
            projectile.FixedUpdate();
        }
    }
    foreach (Character creature in creatures)
    {
        creature.CustomFixedUpdate(0.02f);
    }
}

foreach (Projectile projectile in projectiles)
{
    // The name can still be read after Destroy, because Destroy only marks the object.
    Console.WriteLine($"{projectile.gameObject.name}: {(projectile.gameObject ? "still flying" : "destroyed")}");
}
foreach (Character creature in creatures)
{
    Rigidbody body = creature.GetComponent<Rigidbody>();
    Console.WriteLine($"{creature.gameObject.name}: at {creature.transform.position}{(body ? $", velocity {body.linearVelocity}" : "")}, "
        + $"stagger effects {creature.transform.childCount}, target {(creature.GetComponent<BaseAI>().m_target ? "kept" : "reset")}");
}
Console.WriteLine($"ward shield flashes: {ward.m_flashCount}");

// Places the new object at (x, y, 0); AddComponent runs the component's Awake before returning it.
static T Spawn<T>(string name, float x, float y = 0f) where T : Component, new()
{
    GameObject gameObject = new GameObject(name);
    gameObject.transform.position = new Vector3(x, y, 0f);
    return gameObject.AddComponent<T>();
}
