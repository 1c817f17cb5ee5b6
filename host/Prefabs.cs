using System.Collections.Generic;
using System.IO;
using UnityEngine;
using VRShooter.Core;
using VRShooter.Enemies;
using VRShooter.Mushrooms;
using VRShooter.Net;
using VRShooter.Player;

namespace VRShooter.Host
{
    /// <summary>
    /// The prefabs the Game scene names, as templates in no scene (EngineLoop.MakePrefab), built from primitives:
    /// blank placeholders for the missing art, carrying the components, colliders, tags and
    /// layers that the code looks for.
    /// </summary>
    public static class Prefabs
    {
        static GameObject Shape(string name, PrimitiveType type, Color color, Transform parent = null)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            go.name = name;
            // A root is made a template before anything wakes on it; its children follow it.
            if (parent != null) go.transform.SetParent(parent, false);
            else EngineLoop.MakePrefab(go);
            var material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { color = color };
            go.GetComponent<Renderer>().sharedMaterial = material;
            return go;
        }

        // One template per name for the run, so the Game scene and the network prefab manifest hold the same objects.
        static readonly Dictionary<string, GameObject> s_Made = new Dictionary<string, GameObject>();

        static GameObject Once(string name, System.Func<GameObject> build)
        {
            if (!s_Made.TryGetValue(name, out GameObject go) || go == null) s_Made[name] = go = build();
            return go;
        }

        /// <summary>What the host spawns on every client: a NetworkObject with EnemyNetworkSync, moved by the host.</summary>
        static GameObject Networked(GameObject go)
        {
            go.AddComponent<EnemyNetworkSync>();
            go.AddComponent<Unity.Netcode.Components.NetworkTransform>();
            return go;
        }

        /// <summary>The enemies' and the boss's bolt, drawn on clients by its index in the network manifest.</summary>
        public static GameObject EnemyShot() => Once("Enemy Shot", () =>
        {
            var go = new GameObject("Enemy Shot");
            EngineLoop.MakePrefab(go);
            go.tag = "ProjectileE";
            go.AddComponent<EnemyProjectile>();
            return go;
        });

        public static GameObject Enemy(EnemyDefinition def)
        {
            if (def.projectilePrefab == null) def.projectilePrefab = EnemyShot();
            return Once(def.displayName, () => Networked(EnemyTemplate(def)));
        }

        static GameObject EnemyTemplate(EnemyDefinition def)
        {
            GameObject go = Shape(def.displayName, def.isFlying ? PrimitiveType.Sphere : PrimitiveType.Cube,
                EnemyPalette.ForArchetype(def.archetype));
            go.tag = "Enemy";
            go.transform.localScale = def.isFlying ? new Vector3(1.2f, 0.6f, 1.2f) : new Vector3(1.1f, 0.7f, 1.6f);
            var head = new GameObject("Head");
            head.transform.SetParent(go.transform, false);
            head.transform.localPosition = new Vector3(0f, 0.3f, 0.5f);
            // A trigger, as the game's raycasts and blasts expect (they collide with triggers): the
            // player's kinematic body only hears a trigger's contact.
            go.GetComponent<Collider>().isTrigger = true;
            go.AddComponent<EnemyBase>();
            return go;
        }

        public static GameObject Boss() => Once("Boss Stinger", () => Networked(BossTemplate()));

        static GameObject BossTemplate()
        {
            GameObject go = Shape("Boss Stinger", PrimitiveType.Sphere, new Color(0.8f, 0.2f, 0.1f));
            go.transform.localScale = Vector3.one * 3f;
            go.tag = "Enemy";
            var boss = go.AddComponent<BossController>();
            JsonUtility.FromJsonOverwrite(File.ReadAllText(Path.Combine(Scenes.DataFolder, "Boss", "BossStinger.json")), boss);

            Transform[] muzzles = new Transform[2];
            BossWeakPoint[] weak = new BossWeakPoint[2];
            for (int side = 0; side < 2; side++)
            {
                string s = side == 0 ? "L" : "R";
                float x = side == 0 ? -0.45f : 0.45f;
                Transform shoulder = new GameObject(s + "Shoulder").transform;
                shoulder.SetParent(go.transform, false);
                shoulder.localPosition = new Vector3(x, 0.1f, 0f);
                Transform arm = new GameObject(s + "Arm").transform;
                arm.SetParent(shoulder, false);
                arm.localPosition = new Vector3(x * 0.6f, -0.1f, 0.2f);
                Transform hand = Shape(s + "Hand", PrimitiveType.Sphere, new Color(0.5f, 0.1f, 0.1f), arm).transform;
                hand.localPosition = new Vector3(x * 0.4f, -0.1f, 0.2f);
                hand.localScale = Vector3.one * 0.25f;

                GameObject eye = Shape(s + "Eye Weak Point", PrimitiveType.Sphere, new Color(1f, 0.6f, 0.1f), go.transform);
                eye.transform.localPosition = new Vector3(x * 0.5f, 0.25f, 0.45f);
                eye.transform.localScale = Vector3.one * 0.2f;
                weak[side] = eye.AddComponent<BossWeakPoint>();
                weak[side].highlightRenderer = eye.GetComponent<Renderer>();

                muzzles[side] = new GameObject(s + "Muzzle").transform;
                muzzles[side].SetParent(go.transform, false);
                muzzles[side].localPosition = new Vector3(x, -0.2f, 0.5f);
            }
            boss.muzzles = muzzles;
            boss.weakPoints = weak;
            boss.projectilePrefab = EnemyShot();
            return go;
        }

        /// <summary>The bonus targets WaveDirector flies over the field: the coin, the cherry and the UAP.</summary>
        public static GameObject[] Bonuses() => new[]
        {
            Bonus("Coin", PrimitiveType.Cylinder, new Color(1f, 0.84f, 0.2f)),
            Bonus("Cherry", PrimitiveType.Sphere, new Color(0.9f, 0.1f, 0.2f)),
            Bonus("UAP", PrimitiveType.Capsule, new Color(0.6f, 1f, 0.7f))
        };

        static GameObject Bonus(string name, PrimitiveType type, Color color)
        {
            return Once(name, () => Networked(Shape(name, type, color)));
        }

        /// <summary>The pickup models the drops load from Resources/PowerUps (the 1UP and the cursed skull).</summary>
        public static void PowerUps()
        {
            if (Resources.Load<GameObject>("PowerUps/1UP") != null) return;
            GameObject life = Shape("1UP", PrimitiveType.Cube, new Color(0.28f, 1f, 0.42f));
            life.transform.localScale = new Vector3(1.1f, 0.55f, 0.3f);
            // Each carries its pickup, so one a mushroom drops is shot or claimed as the spawned ones are.
            life.AddComponent<ExtraLifePickup>();
            Resources.Register("PowerUps/1UP", life);
            GameObject skull = Shape("Skull", PrimitiveType.Sphere, new Color(0.45f, 1f, 0.35f));
            skull.AddComponent<SkullTrapPickup>();
            Resources.Register("PowerUps/Skull", skull);
        }

        public static GameObject Mushroom()
        {
            GameObject go = Shape("Mushroom", PrimitiveType.Cylinder, new Color(0.9f, 0.3f, 0.5f));
            go.layer = LayerMask.NameToLayer("Mushroom");
            // What a shot mushroom may drop: the pickup models the Game scene already holds.
            go.AddComponent<Mushroom>().dropPrefabs = new[] { Resources.Load<GameObject>("PowerUps/1UP"), Resources.Load<GameObject>("PowerUps/Skull") };
            go.transform.localScale = new Vector3(1.2f, 0.6f, 1.2f);
            return go;
        }
    }
}
