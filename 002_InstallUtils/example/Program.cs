/*
 * Stands in for the installer when trying InstallUtils by hand. It resolves the class and method
 * named on the command line by reflection, converts the remaining arguments to the method's
 * parameter types, and calls the method from inside a visible setup window so that dialogs have a
 * window behind them. It then prints the return value and every other public property, and closes
 * the window.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace InstallUtils.Example
{
    /// <summary>
    /// Plays the installer's part: shows the setup window, creates the named InstallUtils class,
    /// calls the named method with the remaining arguments and prints what came back.
    /// Usage: Example.exe Class Method [argument ...]
    /// </summary>
    static class Program
    {
        const string SetupTitle = "InstallUtils Example Setup";

        static int Main(string[] args)
        {
            // With fewer than two arguments it prints the usage message and exits with code 2.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Example.exe Class Method [argument ...]");
                return 2;
            }
            // Throws for an unknown class name, because throwOnError is true.
            Type type = typeof(Utilities).Assembly.GetType("InstallUtils." + args[0], true);
            object target = Activator.CreateInstance(type);
            PropertyInfo title = type.GetProperty("WindowTitle");
            if (title != null) title.SetValue(target, SetupTitle);
            string[] values = args.Skip(2).ToArray();
            // Picks the first public method with that name and as many parameters as there are
            // extra arguments; if none matches, First throws InvalidOperationException.
            MethodInfo method = type.GetMethods().First(m => m.Name == args[1] && m.GetParameters().Length == values.Length);
            // Each string is converted to its parameter's type, so "8080" for an int parameter
            // becomes 8080.
            object[] parameters = method.GetParameters().Select((p, i) => Convert.ChangeType(values[i], p.ParameterType)).ToArray();

            Form setup = new Form();
            setup.Text = SetupTitle;
            setup.Shown += delegate
            {
                // Lets the window paint before the method opens its own dialogs.
                Application.DoEvents();
                object result = method.Invoke(target, parameters);
                if (method.ReturnType != typeof(void)) Console.WriteLine("return value: {0}", result);
                foreach (PropertyInfo p in type.GetProperties().Where(p => p.Name != "WindowTitle"))
                {
                    Console.WriteLine("{0}: {1}", p.Name, p.GetValue(target));
                }
                // Closing the window ends Application.Run, so Main returns 0 whatever the method
                // reported.
                setup.Close();
            };
            Application.Run(setup);
            return 0;
        }
    }
}
