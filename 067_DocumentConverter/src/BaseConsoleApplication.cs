using System.Linq;
using RJH.CommandLineHelper;

namespace RallaRen.Utils.Console
{
    /// <summary>
    /// Start of a console program: Run fills the switch properties of the derived class from the
    /// command line, then calls DoWork. A bad switch prints the error and sets exit code 1.
    /// </summary>
    public abstract class BaseConsoleApplication
    {
        public void Run()
        {
            try
            {
                new Parser(System.Environment.GetCommandLineArgs().Skip(1).ToArray(), this).Parse();
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine("Error: " + ex.Message);
                System.Environment.ExitCode = 1;
                return;
            }

            DoWork();
        }

        protected abstract void DoWork();

        protected virtual void InitAppEnvironment()
        {
        }
    }
}
