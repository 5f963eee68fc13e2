/*
 * Reads the Cut section of the plugin's configuration into static entries on load and then
 * attaches the fog cut component, so other code can reach the settings and the log through these
 * shared fields.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;

namespace FlashlightAntifog
{
    /// <summary>
    /// Entry point BepInEx loads. Binds the settings and puts the fog cut component on an object
    /// that lives for the whole session.
    /// </summary>
    [BepInPlugin("FlashlightAntifog", "Flashlight Antifog", "1.0.0")]
    public class Plugin : BasePlugin
    {
        /// <summary>
        /// These static fields stay null until Load runs. After that, each entry holds the live
        /// value, which Bind fills from the saved config file, using the given default only when
        /// the key is missing.
        /// </summary>
        public static ManualLogSource Logger;
        public static ConfigEntry<bool> CutFog;
        public static ConfigEntry<float> CutDensity;
        public static ConfigEntry<bool> CutShared;
        public static ConfigEntry<float> CutDelay;
        public static ConfigEntry<float> CutHold;
        public static ConfigEntry<float> CutReturn;
        public static ConfigEntry<float> CutLength;
        public static ConfigEntry<float> CutRadius;

        public override void Load()
        {
            // Set first so the log source is ready before anything below could use it.
            Logger = Log;
            CutFog = Config.Bind("Cut", "Fog", true,
                "Lay fog-clearing spheres along lit flashlight beams. Off removes every one.");
            CutDensity = Config.Bind("Cut", "Density", -0.5f,
                "Density of each sphere, written times 8. Negative clears fog; 0 switches the cut off.");
            CutShared = Config.Bind("Cut", "Shared", true,
                "On: every beam draws from one budget (12 spheres a beam, 48 in all) and a spot another beam covers is left to it. "
                + "Off: all beams together lay at most 12, local player first.");
            CutDelay = Config.Bind("Cut", "Delay", 0.5f,
                "Seconds a new sphere takes to charge in.");
            CutHold = Config.Bind("Cut", "Hold", 1f,
                "Seconds a sphere the beam has left keeps full strength.");
            CutReturn = Config.Bind("Cut", "Return", 2f,
                "Seconds it then takes to fade out.");
            CutLength = Config.Bind("Cut", "Length", 1f,
                "Scales the cleared length.");
            CutRadius = Config.Bind("Cut", "Radius", 1f,
                "Scales the tunnel radius (2.6 m at 1).");
            // Added last, after every Bind, so the fields above are already set when the component
            // is created.
            AddComponent<FlashlightFogCut>();
        }
    }
}
