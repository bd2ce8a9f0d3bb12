/*
 * Builds the stage, then runs each console line until input ends.
 */
using System;

public static class Program
{
    public static void Main()
    {
        var stage = Stage.Build();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            stage.Run(line);
        }
    }
}
