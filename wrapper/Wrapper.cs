/*
 * Passes the arguments and this program's own directory to BspSourceLightShim.Run, returning its
 * exit code.
 */
using System;
using System.IO;

public static class Wrapper
{
    public static int Main(string[] args)
    {
        try { return BspSourceLightShim.Run(args, AppDomain.CurrentDomain.BaseDirectory); }
        catch (Exception e)
        {
            // File, data and access errors print their message and return 1; any other exception
            // is rethrown.
            if (!(e is IOException || e is InvalidDataException || e is UnauthorizedAccessException)) throw;
            Console.Error.WriteLine(e.Message); return 1;
        }
    }
}
