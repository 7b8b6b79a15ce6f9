/*
 * Builds a purchasable remote item at runtime and registers it with LethalLib, reaching that
 * library's NetworkPrefabs and Items modules through reflection on its loaded assembly. A network
 * prefab is created and given a deterministic GlobalObjectIdHash, physics and audio components,
 * and a model made of primitive child meshes. An Item asset is then filled in, given an icon
 * decoded from an embedded PNG and attached through a PhysicsProp, then registered in the shop
 * last. The local functions Mat and Part capture shader and prefab, so they run only after both
 * are set.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using Unity.Netcode;
using UnityEngine;

namespace CruiserRecall
{
    internal static class RemoteItem
    {
        internal static void Register()
        {
            // The chainloader indexer throws if no plugin with this GUID is loaded.
            var asm = Chainloader.PluginInfos["evaisa.lethallib"].Instance.GetType().Assembly;
            var prefabType = asm.GetType("LethalLib.Modules.NetworkPrefabs");
            string prefabId = "fenvalio.cruiserrecall.Remote.v1";
            // The exact parameter list selects the single-string overload of CreateNetworkPrefab.
            var prefab = (GameObject)prefabType.GetMethod(
                "CreateNetworkPrefab", new[] { typeof(string) }).Invoke(null, new object[] { prefabId });

            // Stable FNV-1a 32-bit hash.
            uint hash = 2166136261u;
            // The hash depends only on the fixed id's UTF-16 chars, so every peer computes the
            // same value for this prefab.
            foreach (char c in prefabId) { hash ^= c; hash *= 16777619u; }
            // NetworkObject matches spawned objects to prefabs by this value; the lookup includes
            // NonPublic so the field is found whatever its visibility.
            typeof(NetworkObject).GetField("GlobalObjectIdHash",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .SetValue(prefab.GetComponent<NetworkObject>(), hash);

            prefab.tag = "PhysicsProp";
            prefab.layer = LayerMask.NameToLayer("Props");
            // Kinematic and gravity-free, so the body is never moved by the physics simulation.
            Rigidbody body = prefab.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            BoxCollider collider = prefab.AddComponent<BoxCollider>();
            // Slightly larger on each axis than the housing cube's 0.21 × 0.10 × 0.33 scale.
            collider.size = new Vector3(0.22f, 0.11f, 0.36f);
            prefab.AddComponent<AudioSource>().playOnAwake = false;
            prefab.AddComponent<RemoteMarker>();

            // Shader.Find returns null for a missing shader, so ?? tries the unlit one and the
            // check below fails only when neither exists.
            Shader shader = Shader.Find("HDRP/Lit") ?? Shader.Find("HDRP/Unlit");
            if (!shader)
                throw new InvalidOperationException("Remote model shader unavailable.");
            Material black = Mat(new Color(0.065f, 0.075f, 0.065f));
            Material orange = Mat(new Color(0.65f, 0.28f, 0.055f));
            Material green = Mat(new Color(0.12f, 0.70f, 0.35f));
            // Only the housing renderer is kept, because it becomes the prop's mainObjectRenderer;
            // other parts sit at offsets above it.
            MeshRenderer main = Part("Boxy remote housing",
                PrimitiveType.Cube, Vector3.zero, new Vector3(0.21f, 0.10f, 0.33f), orange);
            Part("Faceplate", PrimitiveType.Cube, new Vector3(0, .054f, 0),
                new Vector3(.18f, .012f, .28f), black);
            Part("Recall button", PrimitiveType.Sphere, new Vector3(0, .071f, -.045f),
                new Vector3(.10f, .014f, .10f), green);
            Part("Display", PrimitiveType.Cube, new Vector3(0, .064f, .085f),
                new Vector3(.12f, .012f, .055f), green);
            Part("Antenna", PrimitiveType.Cube, new Vector3(.065f, 0, .23f),
                new Vector3(.018f, .018f, .16f), black);

            Item item = ScriptableObject.CreateInstance<Item>();
            item.name = "CruiserRecallRemoteItem"; item.itemName = "Cruiser recall remote";
            item.itemId = 847293; item.spawnPrefab = prefab;
            item.creditsWorth = 250; item.weight = 1.02f; item.isScrap = false;
            item.canBeGrabbedBeforeGameStart = true; item.disallowUtilitySlot = false;
            // The chained assignments set all three flags to false.
            item.twoHanded = item.twoHandedAnimation = item.requiresBattery = false;
            item.syncGrabFunction = item.syncDiscardFunction = true; item.highestSalePercentage = 0;
            item.throwAnim = item.pocketAnim = item.useAnim = item.grabAnim = "";
            item.toolTips = new[] { "Recall cruiser: [LMB]" };
            item.spawnPositionTypes = new System.Collections.Generic.List<ItemGroup>();
            item.meshVariants = Array.Empty<Mesh>();
            item.materialVariants = Array.Empty<Material>();
            item.clinkAudios = Array.Empty<AudioClip>();
            item.positionOffset = new Vector3(.02f, 0, .01f);
            item.rotationOffset = new Vector3(0, 0, -15);
            item.restingRotation = Vector3.zero; item.verticalOffset = .06f;
            item.allowDroppingAheadOfPlayer = true;
            using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream("CruiserRecall.remote.png"))
            {
                byte[] data = new byte[stream.Length];
                int read = 0;
                // Stream.Read may return fewer bytes than asked, so this loops until the buffer is
                // full; a zero return before that means the resource ended early.
                while (read < data.Length)
                {
                    int n = stream.Read(data, read, data.Length - read);
                    if (n == 0) throw new InvalidOperationException("Incomplete remote icon.");
                    read += n;
                }
                // LoadImage replaces the texture's size with the PNG's, so the sprite rect reads
                // width and height only after decoding succeeds.
                var icon = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(icon, data))
                    throw new InvalidOperationException("Invalid remote icon.");
                item.itemIcon = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height),
                    new Vector2(.5f, .5f), 256f);
            }
            // Added once the item exists so the prop can be wired to it and to the renderer, body
            // and collider built above.
            PhysicsProp prop = prefab.AddComponent<PhysicsProp>();
            prop.itemProperties = item; prop.grabbable = prop.grabbableToEnemies = true;
            prop.mainObjectRenderer = main; prop.propBody = body;
            prop.propColliders = new[] { collider }; prop.originalScale = Vector3.one;
            prop.useCooldown = .1f;

            // The price passed here is the shop price, equal to creditsWorth.
            asm.GetType("LethalLib.Modules.Items")
                .GetMethod("RegisterShopItem", new[] { typeof(Item), typeof(int) })
                .Invoke(null, new object[] { item, item.creditsWorth });

            // Sets _BaseColor in every case and _UnlitColor only where the shader defines it, so
            // either the lit or the unlit shader is tinted.
            Material Mat(Color color)
            {
                Material m = new Material(shader);
                m.SetColor("_BaseColor", color);
                if (m.HasProperty("_UnlitColor")) m.SetColor("_UnlitColor", color);
                return m;
            }

            // The primitive's own collider is destroyed, leaving the prefab's BoxCollider as the
            // only collider; parenting with worldPositionStays false keeps pos and scale relative
            // to the prefab root.
            MeshRenderer Part(string name, PrimitiveType type,
                Vector3 pos, Vector3 scale, Material material)
            {
                var o = GameObject.CreatePrimitive(type);
                o.name = name; o.transform.SetParent(prefab.transform, false);
                o.transform.localPosition = pos; o.transform.localScale = scale;
                o.layer = prefab.layer; UnityEngine.Object.Destroy(o.GetComponent<Collider>());
                var renderer = o.GetComponent<MeshRenderer>(); renderer.sharedMaterial = material;
                return renderer;
            }
        }
    }
}
