// The start: boots the mod as its host would (BepInEx loads the plug-ins beside this program, the
// game loads its content), then reads the player's and the game's part as lines from standard
// input. Any line that is not one of the verbs below goes to the game console.
using System;
using System.Globalization;
using System.Linq;
using StandIn;
using UnityEngine;

static class Program
{
    /// <summary>
    /// Printed by the help verb; its lines mirror the cases in Run, so a verb added there should
    /// get a line here too.
    /// </summary>
    const string Help = @"run drop|pod [stages N] [loops N]   start a run with Plasma as the local player
wait SECONDS                        advance the game clock
press primary|secondary|utility|special|KEY
aim X Y Z      move X Z      level N      give ITEM [COUNT]
spawn golem|lemurian|beetle|HRPlasmaMonsterMaster X Y Z
fire N         monster N fires its projectile at its target
lobby SECONDS  end the run and show Plasma on the character-select display for that long
status         player and monsters: position, health, state, buffs, items, aim
anything else  the game console (plasma_spawn_prismatic, plasma_spawn_crystals)";

    /// <summary>
    /// Invariant culture makes "1.5" parse the same on any system locale; "1,5" throws
    /// FormatException, which Main prints before reading on.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static void Main()
    {
        Session.Boot(AppContext.BaseDirectory);
        Console.WriteLine("Plasma is loaded. Type 'help' for the verbs.");
        string line;
        // ReadLine gives null at the end of input, so a piped script ends the program after its
        // last line.
        while ((line = Console.ReadLine()) != null)
        {
            var w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Several spaces count as one separator; blank lines and lines starting with # are
            // skipped without an echo.
            if (w.Length == 0 || w[0].StartsWith("#")) continue;
            Console.WriteLine("> " + line.Trim());
            // A missing word, as in "wait" alone, throws IndexOutOfRangeException, and a bad
            // number throws FormatException or OverflowException. These and ArgumentException are
            // printed and the loop goes on; any other exception ends the program.
            try { Run(w); }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException || e is OverflowException)
            {
                Console.WriteLine(e.Message);
            }
        }
    }

    static void Run(string[] w)
    {
        // Only the verb is lowered; arguments stay case-sensitive, so "run Drop" is rejected.
        switch (w[0].ToLowerInvariant())
        {
            case "help": Console.WriteLine(Help); break;
            case "run":
                // Gives the integer after a name, or 0 when the name is absent or is the last
                // word: "run pod stages 3" gives stages 3 and loops 0.
                int Option(string name) { int i = Array.IndexOf(w, name); return i > 0 && i + 1 < w.Length ? int.Parse(w[i + 1]) : 0; }
                if (w.Length < 2 || (w[1] != "drop" && w[1] != "pod")) throw new ArgumentException("run drop|pod [stages N] [loops N]");
                Session.StartRun("HRPlasma", w[1] == "pod", Option("stages"), Option("loops"));
                Console.WriteLine("Run started.");
                break;
            case "wait": Session.Wait(F(w[1])); break;
            case "press": Session.Press(w[1]); break;
            case "aim": Session.Aim(new Vector3(F(w[1]), F(w[2]), F(w[3]))); break;
            case "move": Session.Move(F(w[1]), F(w[2])); break;
            case "level": Session.Level(int.Parse(w[1])); break;
            case "give": Session.Give(w[1], w.Length > 2 ? int.Parse(w[2]) : 1); break;
            case "spawn":
                var body = Session.Spawn(w[1], new Vector3(F(w[2]), F(w[3]), F(w[4])));
                Console.WriteLine($"Spawned {body.name.Replace("(Clone)", "")} as monster {Session.monsters.IndexOf(body) + 1}");
                break;
            case "fire": Console.WriteLine(Session.Fire(int.Parse(w[1]))); break;
            case "lobby": foreach (var l in Session.Lobby("HRPlasma", "PlasmaVisual", F(w[1]))) Console.WriteLine(l); break;
            case "status": Console.WriteLine(Session.Describe()); break;
            // Words are rejoined with single spaces, so repeated spaces in the typed line do not
            // reach the console.
            default: Session.Console(string.Join(" ", w)); break;
        }
    }
}
