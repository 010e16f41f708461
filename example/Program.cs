// Plays the host's part from standard input, one command a line (README.md lists them).
using System;

using var host = new Host();
string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim().Length == 0 || line.TrimStart().StartsWith('#')) continue;
    if (Console.IsInputRedirected) Console.WriteLine("> " + line);
    try { host.Run(line); }
    catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException) { Console.WriteLine("? " + e.Message); }
}
