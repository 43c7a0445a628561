/*
 * Registers the lf console command: the arguments are joined with spaces and passed to
 * Commands.Run, and each line of the returned text is printed to the console.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using System;

namespace LivingFactions
{
    internal class LfConsoleCommand : ConsoleCommand
    {
        public override string Name => "lf";
        public override string Help => "Living Factions: lf help";

        public override void Run(string[] args)
        {
            foreach (string line in Commands.Run(string.Join(" ", args)).Split('\n'))
            {
                Console.instance.Print(line);
            }
        }
    }
}
