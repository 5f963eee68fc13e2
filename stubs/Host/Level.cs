// Part of the example host: plays the game's level. Builds walls and players the way the game
// does, turns them and their lights, runs the engine's frames and prints the fog volume.
using CullingSystem;
using GameData;
using Gear;
using Player;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace FlashlightAntifog.Host
{
    public sealed class Level
    {
        private const float FrameTime = 0.02f;  // 50 frames a second
        private readonly List<FogSphereAllocator> _repeller = new List<FogSphereAllocator>();
        private uint _lastBlock;

        /// <summary>
        /// A new level has no players yet and a fog volume whose slots are all free.
        /// </summary>
        public Level()
        {
            PlayerManager.PlayerAgentsInLevel = new List<PlayerAgent>();
            PreLitVolume.Current = new PreLitVolume();
        }

        /// <summary>
        /// Carries out one line of a level file; blank lines and lines starting with # are skipped.
        /// </summary>
        public void Do(string line)
        {
            string[] word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (word.Length == 0 || word[0].StartsWith("#"))
            {
                return;
            }
            Console.WriteLine("> " + line.Trim());
            switch (word[0])
            {
                case "wall":
                    AddBox(null, Vector(word, 1), Vector(word, 4), 0);
                    break;
                case "player":
                    AddPlayer(word[1] == "local", Vector(word, 2), Number(word[5]), Number(word[6]), Number(word[7]));
                    break;
                case "face":
                    Face(PlayerManager.PlayerAgentsInLevel[(int)Number(word[1]) - 1], Number(word[2]));
                    break;
                case "light":
                    Switch(PlayerManager.PlayerAgentsInLevel[(int)Number(word[1]) - 1], word[2] == "on");
                    break;
                case "repeller":
                    Repel((int)Number(word[1]));
                    break;
                case "run":
                    for (int frame = (int)MathF.Round(Number(word[1]) / FrameTime); frame > 0; frame--)
                    {
                        Engine.Frame(FrameTime);
                    }
                    break;
                case "show":
                    Show();
                    break;
                case "quit":
                    Engine.Quit();
                    break;
                default:
                    throw new FormatException("Unknown level line: " + line);
            }
        }

        public Collider AddBox(Transform parent, Vector3 center, Vector3 size, int layer)
        {
            GameObject box = new GameObject();
            box.layer = layer;
            box.transform.parent = parent;
            Collider collider = box.AddComponent<Collider>();
            collider.center = center;
            collider.size = size;
            return collider;
        }

        /// <summary>
        /// A player with a lit flashlight: a gear part whose settings block holds intensity and
        /// range, a Unity light from that block on a child object, the culling system's light on
        /// it, and the player's own collider.
        /// </summary>
        public PlayerAgent AddPlayer(bool local, Vector3 position, float facing, float intensity, float range)
        {
            GameObject body = new GameObject();
            body.transform.position = position;
            PlayerAgent agent = body.AddComponent<PlayerAgent>();
            agent.IsLocallyOwned = local;
            PlayerInventoryBase inventory = body.AddComponent<PlayerInventoryBase>();
            agent.Inventory = inventory;

            FlashlightSettingsDataBlock block = new FlashlightSettingsDataBlock
            {
                persistentID = ++_lastBlock,
                intensity = intensity,
                range = range
            };
            GameDataBlockBase<FlashlightSettingsDataBlock>.AddBlock(block);
            inventory.m_currentGearPartFlashlight = body.AddComponent<GearPartFlashlight>();
            inventory.m_currentGearPartFlashlight.m_settingsID = block.persistentID;

            GameObject bulb = new GameObject();
            bulb.transform.parent = body.transform;
            Light light = bulb.AddComponent<Light>();
            light.color = block.color;
            light.intensity = block.intensity;
            light.range = block.range;
            inventory.m_flashlight = light;
            inventory.m_flashlightConeRenderer = bulb.AddComponent<MeshRenderer>();
            inventory.m_flashlightCLight = new C_LightDynamic
            {
                m_unityLight = light,
                m_clusterLight = new CL_SpotLight
                {
                    Data = new sCL_SpotLight
                    {
                        Irradiance = new Vector3(light.color.r, light.color.g, light.color.b) * light.intensity,
                        InvRangeSqr = 1f / (light.range * light.range)
                    }
                }
            };

            AddBox(body.transform, position + new Vector3(0f, 0.9f, 0f), new Vector3(0.6f, 1.8f, 0.6f), LayerMask.NameToLayer("PlayerSynced"));
            PlayerManager.PlayerAgentsInLevel.Add(agent);
            Switch(agent, true);
            Face(agent, facing);
            return agent;
        }

        /// <summary>
        /// Turns the player about the vertical; the bulb sits at eye height, and the culling
        /// system's light follows the Unity light.
        /// </summary>
        public void Face(PlayerAgent agent, float degrees)
        {
            float angle = degrees * MathF.PI / 180f;
            Vector3 forward = new Vector3(MathF.Sin(angle), 0f, MathF.Cos(angle));
            Transform bulb = agent.Inventory.m_flashlight.transform;
            agent.transform.forward = forward;
            bulb.forward = forward;
            bulb.position = agent.transform.position + new Vector3(0f, 1.6f, 0f);
            agent.Inventory.m_flashlightCLight.m_forward = forward;
            agent.Inventory.m_flashlightCLight.m_position = bulb.position;
        }

        public void Switch(PlayerAgent agent, bool on)
        {
            agent.Inventory.FlashlightEnabled = on;
            agent.Inventory.m_flashlight.enabled = on;
            agent.Inventory.m_flashlightConeRenderer.enabled = on;
        }

        /// <summary>
        /// Another effect of the game, such as a repeller, holding this many of the volume's slots.
        /// </summary>
        public void Repel(int count)
        {
            while (_repeller.Count > count)
            {
                _repeller[_repeller.Count - 1].Deallocate();
                _repeller.RemoveAt(_repeller.Count - 1);
            }
            while (_repeller.Count < count)
            {
                FogSphereAllocator allocator = new FogSphereAllocator();
                allocator.TryAllocate();
                _repeller.Add(allocator);
            }
        }

        private void Show()
        {
            int count = 0;
            PreLitVolume.FogSphere[] spheres = PreLitVolume.Current.Spheres;
            for (int slot = 0; slot < spheres.Length; slot++)
            {
                if (spheres[slot] != null && spheres[slot].Taken)
                {
                    count++;
                    Console.WriteLine("  slot " + slot + ": centre " + spheres[slot].Position
                        + " radius " + spheres[slot].Range.ToString("0.00")
                        + " density " + spheres[slot].Density.ToString("0.00"));
                }
            }
            Console.WriteLine("  " + count + " fog spheres");
        }

        private static Vector3 Vector(string[] word, int first)
        {
            return new Vector3(Number(word[first]), Number(word[first + 1]), Number(word[first + 2]));
        }

        private static float Number(string text)
        {
            return float.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
