// Stand-in for the game's start: it loads a mods folder the way the game does, builds a local
// player and plays it with typed lines, one engine frame after each line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace GameStandIn
{
    public class Game
    {
        public readonly Dictionary<string, ConsoleCmdAbstract> commands = new Dictionary<string, ConsoleCmdAbstract>();
        public readonly List<GameObject> parts = new List<GameObject>();
        public readonly Equipment equipment = new Equipment();
        public EntityPlayerLocal player;
        public vp_FPCamera camera;
        public SkinnedMeshRenderer head;
        public SkinnedMeshRenderer hair;
        public Light flashlight;
        public ParticleSystem dust;
        public MeshRenderer headlamp;
        public Light headlampLight;

        public static void Main(string[] args)
        {
            Game game = new Game(args.Length > 0 ? args[0] : "Mods");
            Console.WriteLine(game.Status());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    Console.WriteLine(game.Run(line));
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + (e.InnerException ?? e).Message);
                }
            }
        }

        public Game(string modsFolder)
        {
            LoadMods(modsFolder);
            BuildPlayer();
        }

        /// <summary>
        /// Each subfolder holding ModInfo.xml is a mod: every IModApi class in its DLLs gets
        /// InitMod, and every console command is registered under its names.
        /// </summary>
        private void LoadMods(string modsFolder)
        {
            foreach (string folder in Directory.GetDirectories(modsFolder))
            {
                if (!File.Exists(Path.Combine(folder, "ModInfo.xml"))) continue;
                foreach (string dll in Directory.GetFiles(folder, "*.dll"))
                {
                    Type[] types = Assembly.LoadFrom(dll).GetTypes().Where(t => !t.IsAbstract).ToArray();
                    foreach (Type type in types.Where(typeof(IModApi).IsAssignableFrom))
                    {
                        ((IModApi)Activator.CreateInstance(type)).InitMod(new Mod { Path = Path.GetFullPath(folder) });
                    }
                    foreach (Type type in types.Where(typeof(ConsoleCmdAbstract).IsAssignableFrom))
                    {
                        var command = (ConsoleCmdAbstract)Activator.CreateInstance(type);
                        foreach (string name in command.getCommands())
                        {
                            commands[name] = command;
                        }
                    }
                }
            }
        }

        private T AddPart<T>(string name, Transform parent) where T : Component, new()
        {
            GameObject part = new GameObject(name);
            part.transform.SetParent(parent);
            parts.Add(part);
            return part.AddComponent<T>();
        }

        private void BuildPlayer()
        {
            player = new GameObject("Player").AddComponent<EntityPlayerLocal>();
            camera = AddPart<vp_FPCamera>("Camera", player.transform);
            camera.transform.localPosition = vp_FPCamera.EyePosition;
            player.m_vp_FPCamera = camera;
            head = AddPart<SkinnedMeshRenderer>("head", player.transform);
            hair = AddPart<SkinnedMeshRenderer>("hair", player.transform);
            flashlight = AddPart<Light>("flashlight_lightSource", player.transform);
            dust = AddPart<ParticleSystem>("dust", player.transform);
            headlamp = AddPart<MeshRenderer>("headlamp", player.transform);
            headlamp.transform.localPosition = new Vector3(0f, 1.8f, 0.1f);
            headlampLight = AddPart<Light>("headlamp_light", headlamp.transform);
        }

        /// <summary>
        /// Carries out one typed line, runs one frame and returns the status line.
        /// </summary>
        public string Run(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string verb = words.FirstOrDefault() ?? "";
            string rest = string.Join(" ", words.Skip(1));
            switch (verb)
            {
                case "":
                    break;
                case "enter":
                    EntityVehicle vehicle = new GameObject(rest).AddComponent<EntityVehicle>();
                    vehicle.entityName = rest;
                    player.AttachToEntity(vehicle, 0);
                    break;
                case "exit":
                    player.Detach();
                    break;
                case "equip":
                    // The new item comes with its light on and its head gear shown.
                    flashlight.enabled = true;
                    head.enabled = hair.enabled = true;
                    equipment.FireEventsForChangedSlots();
                    break;
                case "press" when rest == "backspace":
                    Input.keysDown.Add(KeyCode.Backspace);
                    break;
                case "press" when rest == "middle":
                    Input.mouseButtonsDown.Add(2);
                    break;
                case "look":
                    camera.m_Pitch = float.Parse(rest, CultureInfo.InvariantCulture);
                    break;
                default:
                    if (!commands.TryGetValue(verb, out ConsoleCmdAbstract command))
                    {
                        SdtdConsole.Instance.Output("Unknown command: " + line.Trim());
                        break;
                    }
                    command.Execute(words.Skip(1).ToList(), new CommandSenderInfo());
                    break;
            }
            RunFrame();
            return Status();
        }

        /// <summary>
        /// Update, then LateUpdate, on every enabled behaviour of every active object, public or
        /// not; the keys pressed for this frame are released after it.
        /// </summary>
        public static void RunFrame()
        {
            // Update runs on every object before LateUpdate runs on any, as in Unity; unlike
            // Unity, Awake, Start, OnEnable and OnDisable are never called here.
            foreach (string step in new[] { "Update", "LateUpdate" })
            {
                foreach (GameObject go in GameObject.All.Where(IsActive).ToList())
                {
                    foreach (var behaviour in go.components.OfType<MonoBehaviour>().Where(b => b.enabled))
                    {
                        MethodInfo method = behaviour.GetType().GetMethod(step, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        method?.Invoke(behaviour, null);
                    }
                }
            }
            Input.keysDown.Clear();
            Input.mouseButtonsDown.Clear();
        }

        private static bool IsActive(GameObject go)
        {
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeSelf) return false;
            }
            return true;
        }

        public string Status()
        {
            Transform cam = camera.transform;
            string pitch = camera.m_Pitch.ToString(CultureInfo.InvariantCulture);
            return $"camera on {cam.parent?.name} at {cam.localPosition}, pitch {pitch}, head {(head.enabled ? "shown" : "hidden")}, " +
                $"flashlight {(flashlight.enabled && IsActive(flashlight.gameObject) ? "on" : "off")}, dust {(dust.isPlaying ? "playing" : "stopped")}, " +
                $"headlamp {(headlampLight.enabled && IsActive(headlampLight.gameObject) ? "lit" : "dark")} on {headlamp.transform.parent?.name}, {parts.Count(p => !p.activeSelf)} objects inactive";
        }
    }
}
