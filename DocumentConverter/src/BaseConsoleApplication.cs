using System.Linq;
using RJH.CommandLineHelper;

namespace RallaRen.Utils.Console
{
    /// <summary>
    /// Start of a console program: Run fills the switch properties of the derived class from the
    /// command line, makes the executable's folder the working directory (the program's .config
    /// files are read from there, and relative paths resolve against it), then calls DoWork. A bad
    /// switch prints the error and sets exit code 1.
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

            var directory = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            if (!string.IsNullOrEmpty(directory))
                System.Environment.CurrentDirectory = directory;

            DoWork();
        }

        protected abstract void DoWork();

        protected virtual void InitAppEnvironment()
        {
        }
    }
}
