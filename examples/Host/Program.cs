// The example host. It does the mod loader's part (creates the plug-in as a component and runs
// Unity's frame loop) and the game's part (a world with the local player and hostile humanoids,
// optionally hosting or joining another host on this machine), driven by commands on standard
// input, one a line; '#' starts a comment.
// Usage: dotnet run --project examples/Host -- [--config DIR] [--server PORT | --join PORT]
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Mivolor;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

int? server = null, join = null;
// Arguments are read as flag and value pairs; an unknown flag is skipped with its value, and a
// trailing flag alone is ignored.
for (int i = 0; i + 1 < args.Length; i += 2)
    switch (args[i])
    {
        case "--config": System.IO.Directory.CreateDirectory(args[i + 1]); BepInEx.Paths.ConfigPath = args[i + 1]; break;
        case "--server": server = int.Parse(args[i + 1]); break;
        case "--join": join = int.Parse(args[i + 1]); break;
    }

Prefabs.StartWorld();
var player = Prefabs.Player(Vector3.zero);
if (server is int serverPort) ZNet.instance.StartServer(serverPort);
if (join is int joinPort) ZNet.instance.Connect(joinPort);
var plugin = new GameObject("BepInEx_Manager").AddComponent<MivolorPlugin>();
// Spawning a name again replaces its entry in this map.
var enemies = new Dictionary<string, Humanoid>();
// clock is real time and gameTime is summed frame time; "wait" compares them to pace frames.
var clock = Stopwatch.StartNew();
double gameTime = 0;
// F gives at most two decimals in invariant culture, so 12.5f prints "12.5" and 3f prints "3".
string F(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
string P(Vector3 v) => $"({F(v.x)}, {F(v.y)}, {F(v.z)})";

string line;
while ((line = Console.ReadLine()) != null)
{
    // Text after the first '#' is dropped even inside quotes, and a line left empty is skipped.
    line = line.Split('#')[0].Trim();
    if (line.Length == 0) continue;
    // word splits on spaces for plain arguments; quoted keeps a quoted label whole and leaves out
    // the command word.
    var word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Labels with spaces are quoted: click Reset "True damage", set "True damage" 6.
    var quoted = System.Text.RegularExpressions.Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Skip(1)
        .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
    switch (word[0])
    {
        case "weapon":
            // "fists" empties the right hand; any other word names a weapon prefab.
            player.m_rightItem = word[1] == "fists" ? null : Prefabs.Weapon(word[1]);
            Console.WriteLine($"> equipped {word[1]}");
            break;
        case "enemy":
            // Syntax: enemy NAME X Z [HEALTH] [ranged] [drop ITEM COUNT]. "enemy troll 3 4 250
            // drop Coins 5" gives position (3, 0, 4), health 250 and drop Coins with count 5; in
            // "enemy troll 3 4 ranged", options[0] is not a number, so health is 100.
            var options = word.Skip(4).ToList();
            int drop = options.IndexOf("drop");
            var health = options.Count > 0 && float.TryParse(options[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var hp) ? hp : 100;
            var position = new Vector3(float.Parse(word[2], CultureInfo.InvariantCulture), 0, float.Parse(word[3], CultureInfo.InvariantCulture));
            enemies[word[1]] = Prefabs.Enemy(word[1], position, health, options.Contains("ranged"),
                drop >= 0 ? options[drop + 1] : null, drop >= 0 ? int.Parse(options[drop + 2]) : 0);
            Console.WriteLine($"> {word[1]} spawned at {P(position)}");
            break;
        case "attack":
            var enemy = enemies[word[1]];
            // A destroyed enemy tests false under Unity's Object rules, so it reports "cannot
            // attack" without calling StartAttack.
            Console.WriteLine(enemy && enemy.StartAttack(player, false) ? $"> {word[1]} attacks" : $"> {word[1]} cannot attack");
            break;
        case "press": ZInput.Press(word[1]); Console.WriteLine($"> {word[1]} pressed"); break;
        case "release": ZInput.Release(word[1]); Console.WriteLine($"> {word[1]} released"); break;
        case "key": Keyboard.current.f8Key.Press(); Console.WriteLine("> F8 pressed"); break;
        case "wait":
            // Frames are paced at real time, so two host processes line up.
            for (int frames = int.Parse(word[1]) / 20; frames > 0; frames--)
            {
                Loop.RunFrame();
                gameTime += Time.fixedDeltaTime;
                // ahead is summed frame time minus real time in milliseconds; sleeping only when
                // it is positive means frames after a late one run without sleep until real time
                // is caught up.
                var ahead = gameTime * 1000 - clock.ElapsedMilliseconds;
                if (ahead > 0) Thread.Sleep((int)ahead);
            }
            Console.WriteLine($"> waited {word[1]} ms");
            break;
        case "status":
            Console.WriteLine($"> player {P(player.transform.position)} health {F(player.GetHealth())} stamina {F(player.m_stamina)} skill {F(player.GetSkillLevel(player.GetCurrentWeapon().m_shared.m_skillType))}");
            foreach (var (name, each) in enemies)
                Console.WriteLine(each ? $"> {name} {P(each.transform.position)} health {F(each.GetHealth())} staggering {each.IsStaggering()}" : $"> {name} dead");
            // Drops group by object name with stacks summed: Coins drops of 3 and 5 print "Coins
            // x8".
            var drops = Object.FindObjectsOfType<ItemDrop>().GroupBy(d => d.name).Select(g => $"{g.Key} x{g.Sum(d => d.m_itemData.m_stack)}");
            Console.WriteLine($"> drops: {string.Join(", ", drops)}");
            var effects = Object.FindObjectsOfType<Transform>().Select(t => t.gameObject)
                .Where(o => o.activeInHierarchy && (o.name.EndsWith("(Clone)") || o.name.StartsWith("Mivolor"))).Select(o => o.name).Distinct();
            Console.WriteLine($"> effects: {string.Join(", ", effects)}");
            Console.WriteLine($"> cursor {Cursor.lockState} visible {Cursor.visible}");
            break;
        case "window":
            foreach (var control in GUI.Drawn) Console.WriteLine($"> {control}");
            break;
        case "click":
            // GUI.Click only queues the click for the next time that control is drawn, so its
            // effect shows after frames are run, for example by wait.
            Console.WriteLine(GUI.Click(quoted[0], quoted.Length > 1 ? quoted[1] : null) ? $"> clicked {string.Join(" after ", quoted)}" : $"> no enabled {quoted[0]}");
            break;
        case "set":
            Console.WriteLine(GUI.Set(quoted[0], float.Parse(quoted[1], CultureInfo.InvariantCulture)) ? $"> set {quoted[0]} to {quoted[1]}" : $"> no enabled slider {quoted[0]}");
            break;
        case "quit":
            Object.Destroy(plugin);
            Console.WriteLine("> unloaded");
            return;
        default:
            Console.WriteLine($"> unknown command {word[0]}");
            break;
    }
}
