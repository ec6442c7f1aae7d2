// Stand-in for the game: serve.sh builds it into the published build as ShopTown.exe. The
// launcher starts it from the install folder; it says so and exits.
using System;
using System.IO;

static class Game
{
    static void Main()
    {
        Console.WriteLine("ShopTown started in " + Directory.GetCurrentDirectory());
    }
}
