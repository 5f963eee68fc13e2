// Example host, standing in for BepInEx and the game: loads the plug-in through its Plugin class,
// then carries out a level file (default stubs/Host/level.txt) line by line.
using FlashlightAntifog;
using FlashlightAntifog.Host;
using System.IO;

string path = args.Length > 0 ? args[0] : Path.Combine("stubs", "Host", "level.txt");
new Plugin().Load();
Level level = new Level();
foreach (string line in File.ReadAllLines(path))
{
    level.Do(line);
}
