// Starts the example host: options from the command line, commands from standard input.
namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            new Host(args).Run(System.Console.In);
            return 0;
        }
    }
}
