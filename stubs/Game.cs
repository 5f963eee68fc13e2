// Stand-in for the game's own types that the plug-in reads: players and their inventory, the
// culling system's lights, gear settings blocks, and the fog volume with its sphere slots.
using Il2CppInterop.Runtime.InteropTypes;
using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    public static class PlayerManager
    {
        public static List<PlayerAgent> PlayerAgentsInLevel = new List<PlayerAgent>();
    }

    public class PlayerAgent : MonoBehaviour
    {
        public bool IsLocallyOwned;
        public PlayerInventoryBase Inventory;
    }
}

namespace CullingSystem
{
    public class C_Light : Il2CppObjectBase
    {
        public Il2CppObjectBase m_clusterLight;
    }

    /// <summary>
    /// The culling system's copy of a moving Unity light, whose pose it keeps in step each frame.
    /// </summary>
    public class C_LightDynamic : C_Light
    {
        public Light m_unityLight;
        public Vector3 m_forward;
        public Vector3 m_position;
    }
}

namespace Gear
{
    public class GearPartFlashlight : MonoBehaviour
    {
        public uint m_settingsID;
    }
}

namespace GameData
{
    /// <summary>
    /// Every block of type T that the level has added, by id.
    /// </summary>
    public class GameDataBlockBase<T> where T : GameDataBlockBase<T>
    {
        private static readonly Dictionary<uint, T> Blocks = new Dictionary<uint, T>();
        public uint persistentID;

        public static void AddBlock(T block)
        {
            Blocks[block.persistentID] = block;
        }

        public static bool HasBlock(uint id)
        {
            return Blocks.ContainsKey(id);
        }

        public static T GetBlock(uint id)
        {
            T block;
            Blocks.TryGetValue(id, out block);
            return block;
        }
    }

    public class FlashlightSettingsDataBlock : GameDataBlockBase<FlashlightSettingsDataBlock>
    {
        public Color color = Color.white;
        public float intensity;
        public float range;
    }
}

public class PlayerInventoryBase : MonoBehaviour
{
    public bool FlashlightEnabled;
    public Light m_flashlight;
    public MeshRenderer m_flashlightConeRenderer;
    public CullingSystem.C_LightDynamic m_flashlightCLight;
    public Gear.GearPartFlashlight m_currentGearPartFlashlight;
}

public class CL_SpotLight : Il2CppObjectBase
{
    public sCL_SpotLight Data;
    public Vector3 m_lightScale = new Vector3(1f, 1f, 1f);
}

public struct sCL_SpotLight
{
    public Vector3 Irradiance;
    public float InvRangeSqr;
}

/// <summary>
/// The level's fog volume. Each slot is one fog sphere that the renderer would draw.
/// </summary>
public class PreLitVolume
{
    public const int SUPPORTED_FOG_SPHERE_COUNT = 32;
    public static PreLitVolume Current;
    public readonly FogSphere[] Spheres = new FogSphere[SUPPORTED_FOG_SPHERE_COUNT];

    public class FogSphere
    {
        public bool Taken;
        public Vector3 Position;
        public float Range;
        public float Density;
        public Color Radiance;
        public float RadianceIntensity;
    }
}

/// <summary>
/// Holds at most one slot of the volume that was current when it allocated.
/// </summary>
public class FogSphereAllocator
{
    private PreLitVolume.FogSphere _slot;

    public bool IsAllocated
    {
        get { return _slot != null; }
    }

    /// <summary>
    /// Claims the first free slot. Fails when there is no volume or every slot is taken.
    /// </summary>
    public bool TryAllocate()
    {
        PreLitVolume volume = PreLitVolume.Current;
        for (int i = 0; volume != null && _slot == null && i < volume.Spheres.Length; i++)
        {
            if (volume.Spheres[i] == null || !volume.Spheres[i].Taken)
            {
                _slot = volume.Spheres[i] = new PreLitVolume.FogSphere { Taken = true };
            }
        }
        return _slot != null;
    }

    public void Deallocate()
    {
        if (_slot != null)
        {
            _slot.Taken = false;
            _slot = null;
        }
    }

    public void SetPositionRange(Vector3 position, float range)
    {
        _slot.Position = position;
        _slot.Range = range;
    }

    public void SetDensity(float density)
    {
        _slot.Density = density;
    }

    public void SetRadiance(Color color, float intensity)
    {
        _slot.Radiance = color;
        _slot.RadianceIntensity = intensity;
    }
}
