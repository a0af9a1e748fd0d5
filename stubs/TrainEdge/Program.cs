// Stand-in for the game itself: prints how the launcher started it and exits. It is a managed
// exe on purpose, because downloaded files have no run bit and Mono starts managed exes anyway.
using System;

static class Program
{
    static void Main(string[] args)
    {
        Console.WriteLine("TrainEdge (stand-in) started in " + Environment.CurrentDirectory);
        Console.WriteLine("arguments: " + string.Join(" ", args));
    }
}
