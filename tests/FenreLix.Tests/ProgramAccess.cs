using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Program keeps its state in static fields, and its tests share the display and the registry
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenreLix.Tests
{
    // Reaches the private static members of FenreLix.Program, the way Main calls them
    static class ProgramAccess
    {
        private const BindingFlags Members = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
        private static readonly Type _program = typeof(LoadingForm).Assembly.GetType("FenreLix.Program");

        public static object Call(string method, params object[] args)
        {
            try
            {
                return _program.GetMethod(method, Members).Invoke(null, args);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        public static object Get(string field)
        {
            return _program.GetField(field, Members).GetValue(null);
        }

        public static void Set(string field, object value)
        {
            _program.GetField(field, Members).SetValue(null, value);
        }

        // Waits on another thread for a form of type T to open, then works it on its own thread
        public static Thread Answer<T>(Action<T> answer) where T : Form
        {
            Thread t = new Thread(() =>
            {
                for (int i = 0; i < 100; i++)
                {
                    foreach (Form form in Application.OpenForms)
                    {
                        if (form is T && form.Visible)
                        {
                            form.Invoke(new MethodInvoker(() => answer((T)form)));
                            return;
                        }
                    }
                    Thread.Sleep(100);
                }
            });
            t.IsBackground = true;
            t.Start();
            return t;
        }
    }
}
