// Stand-in game: creates started.txt.
class Game
{
    static void Main() { System.IO.File.Create("started.txt"); }
}
