/*
 * Runs one update. Arguments one and two set the token and machine code only when both are
 * present, and a third, if given, goes to Start.
 */
namespace ObriVex.UpdateClient
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var update = new AutoUpdate();
            if (args.Length >= 2)
            {
                update.Token = args[0];
                update.machineCode = args[1];
            }
            update.Start(args.Length >= 3 ? args[2] : null);
            update.RunProcess();
        }
    }
}
