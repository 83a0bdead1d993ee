using System;
using System.Reflection;
using MWPHeaderParser;

namespace HeaderParserExample
{
    /// <summary>
    /// Calls HeaderParser's statics the way a native caller does: one call by name with its
    /// string (and number) arguments, its answer printed as "name: answer". Without arguments it
    /// makes the calls that need neither network nor window on sample headers.
    /// </summary>
    class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Call("ExtractEmailAddress", "\"Jane Doe\" <jane.doe@example.com>");
                Call("ExtractDomain", "jane.doe@Mail.Example.com (Jane Doe)");
                Call("DecodeBase64", "SGVsbG8sIHdvcmxkIQ==");
                return 0;
            }
            MethodInfo method = typeof(HeaderParser).GetMethod(args[0], BindingFlags.Public | BindingFlags.Static);
            if (method == null || method.GetParameters().Length != args.Length - 1)
            {
                Console.Error.WriteLine("usage: HeaderParserExample [call [arguments...]], e.g. ExtractDomain \"Jane <jane@example.com>\"");
                return 1;
            }
            string[] values = new string[args.Length - 1];
            Array.Copy(args, 1, values, 0, values.Length);
            Call(args[0], values);
            return 0;
        }

        static void Call(string name, params string[] values)
        {
            MethodInfo method = typeof(HeaderParser).GetMethod(name, BindingFlags.Public | BindingFlags.Static);
            ParameterInfo[] parameters = method.GetParameters();
            object[] arguments = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                arguments[i] = Convert.ChangeType(values[i], parameters[i].ParameterType);
            }
            Console.WriteLine(name + ": " + method.Invoke(null, arguments));
        }
    }
}
