/*
 * Part of the stand-in game (Assembly-CSharp, namespace Constance). Holds GameBoot: it registers
 * the scenes with the stand-in engine and loads them. The boot scene makes what lives for the
 * whole run (player, main camera, the game systems and the collectables); the three rooms
 * Prod_P01, Prod_P02 and Prod_V01 are built by one function from their layout differences.
 * Room layout (x relative to the room's root; the player stands on y = 0, its centre at y = 1):
 * Entrance (0, 1); Floor from -20 to 20 under y = 0; Saw at (-5, 4); Crawler at (9, 3.5)
 * patrolling 1.5 to each side; Spikes and doors on the walkway as each room gives them.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Constance
{
    public static class GameBoot
    {
        /// <summary>Room width and height: the background's size and the floor's length.</summary>
        private const float RoomWidth = 40f, RoomHeight = 12f;

        public static void Boot()
        {
            SceneManager.Register("Boot", BuildBoot);
            SceneManager.Register("Prod_P01", () => BuildRoom("P01", 0f, -8f, ("P02", 14f)));
            SceneManager.Register("Prod_P02", () => BuildRoom("P02", 100f, 18f, ("P01", -12f), ("V01", 14f)));
            SceneManager.Register("Prod_V01", () => BuildRoom("V01", 200f, 8f, ("P02", -12f)));
            SceneManager.LoadScene("Boot");
            SceneManager.LoadScene("Prod_P01");
        }

        private static void BuildBoot()
        {
            GameObject player = new GameObject("Player");
            player.tag = "Player";
            player.transform.position = new Vector3(0f, 1f, 0f);
            Rigidbody2D body = player.AddComponent<Rigidbody2D>();
            body.bodyType = RigidbodyType2D.Dynamic;
            body.simulated = true;
            player.AddComponent<BoxCollider2D>().size = new Vector2(1f, 2f);
            CConPlayer cplayer = player.AddComponent<CConPlayer>();
            Object.DontDestroyOnLoad(player);

            GameObject cam = new GameObject("Main Camera");
            cam.tag = "MainCamera";
            cam.transform.position = new Vector3(0f, 1f, -10f);
            Camera camera = cam.AddComponent<Camera>();
            camera.orthographic = true;
            camera.orthographicSize = 5f;
            cam.AddComponent<CConCameraFollow>();
            Object.DontDestroyOnLoad(cam);

            GameObject systems = new GameObject("GameSystems");
            CConSceneRegistry registry = systems.AddComponent<CConSceneRegistry>();
            registry.Inventory = new CConInventory();
            registry.Collectables = new CConCollectables();
            registry.Hold(registry.Inventory);
            registry.Hold(registry.Collectables);
            registry.Hold(cplayer);
            registry.Hold(systems.AddComponent<CConRoomManager>());
            registry.Hold(systems.AddComponent<CConSpeedrunTimer>());
            systems.AddComponent<CConHud>();
            Object.DontDestroyOnLoad(systems);
        }

        /// <summary>
        /// Builds one room: its root at (x, 0) named by the id, and the children every room has.
        /// The rooms differ in where they sit, where their spikes are and which doors they have.
        /// </summary>
        private static void BuildRoom(string id, float x, float spikesX, params (string target, float x)[] doors)
        {
            GameObject root = new GameObject(id);
            root.transform.position = new Vector3(x, 0f, 0f);
            root.AddComponent<SpriteRenderer>().size = new Vector2(RoomWidth, RoomHeight);
            CConRoom room = root.AddComponent<CConRoom>();
            room.entrance = Child(root, "Entrance", 0f, 1f).transform;

            Box(Child(root, "Floor", 0f, -0.5f), RoomWidth, 1f, false);

            GameObject spikes = Child(root, "Spikes", spikesX, 0.25f);
            Box(spikes, 2f, 0.5f, true);
            spikes.AddComponent<CConAttackOnCollision>();

            GameObject saw = Child(root, "Saw", -5f, 4f);
            saw.AddComponent<CircleCollider2D>().radius = 0.75f;
            saw.AddComponent<CConAttackOnCollision>();

            GameObject crawler = Child(root, "Crawler", 9f, 3.5f);
            Rigidbody2D body = crawler.AddComponent<Rigidbody2D>();
            body.bodyType = RigidbodyType2D.Dynamic;
            Box(crawler, 1f, 0.8f, false);
            crawler.AddComponent<CConEntityHitBox>();
            crawler.AddComponent<CConAttackOnCollision>();
            crawler.AddComponent<CConCrawler>();

            foreach (var door in doors)
            {
                GameObject go = Child(root, "Door_" + door.target, door.x, 1.5f);
                Box(go, 1f, 3f, true);
                go.AddComponent<CConDoor>().target = door.target;
            }
        }

        private static GameObject Child(GameObject parent, string name, float x, float y)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent.transform);
            go.transform.localPosition = new Vector3(x, y, 0f);
            return go;
        }

        private static void Box(GameObject go, float width, float height, bool trigger)
        {
            BoxCollider2D box = go.AddComponent<BoxCollider2D>();
            box.size = new Vector2(width, height);
            box.isTrigger = trigger;
        }
    }
}
