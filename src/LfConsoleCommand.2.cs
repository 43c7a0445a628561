using Jotunn.Entities;

namespace LivingFactions
{
    /// <summary>
    /// The "lf" console command: passes its arguments to the mod's commands and prints the result.
    /// </summary>
    internal class LfConsoleCommand : ConsoleCommand
    {
        public override string Name { get { return "lf"; } }
        public override string Help { get { return "Living Factions: lf help"; } }

        public override void Run(string[] args)
        {
            string[] lines = Commands.Run(string.Join(" ", args)).Split('\n');
            foreach (string line in lines)
                global::Console.instance.Print(line);
        }
    }
}
