// Stand-in for RhinoCommon's Rhino namespace: RhinoMath, RhinoApp (console output, UI-thread hand-off), IndexPair.
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Rhino
{
    public static partial class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321e+308;
        public const double ZeroTolerance = 2.3283064365386962890625e-10;
        public const double SqrtEpsilon = 1.490116119385000000e-8;
        public const double Epsilon = 2.2204460492503131e-16;

        public static double ToRadians(double degrees) => degrees * (Math.PI / 180.0);

        public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsInfinity(x) && !double.IsNaN(x);

        public static bool EpsilonEquals(double x, double y, double epsilon)
        {
            if (double.IsNaN(x) || double.IsNaN(y)) return false;
            if (double.IsPositiveInfinity(x)) return double.IsPositiveInfinity(y);
            if (double.IsNegativeInfinity(x)) return double.IsNegativeInfinity(y);
            if (Math.Abs(x) < epsilon && Math.Abs(y) < epsilon) return Math.Abs(x - y) < epsilon;
            return x >= y - epsilon && x <= y + epsilon;
        }
    }

    public static partial class RhinoApp
    {
        /// <summary>
        /// Where InvokeOnUiThread hands its work: a host with a UI loop installs a function that queues the
        /// action onto that loop. While none is installed the work runs at once on the calling thread.
        /// </summary>
        public static Action<Action> UiThreadHook { get; set; }

        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            Action run = method is Action action && (args == null || args.Length == 0)
                ? action
                : () =>
                {
                    try { method.DynamicInvoke(args); }
                    catch (TargetInvocationException ex) when (ex.InnerException != null)
                    {
                        ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    }
                };
            var hook = UiThreadHook;
            if (hook != null) hook(run);
            else run();
        }

        public static void WriteLine(string message) => Console.WriteLine(message);
    }

    public partial struct IndexPair
    {
        public IndexPair(int i, int j) { I = i; J = j; }

        public int I { get; set; }
        public int J { get; set; }

        public override string ToString() => $"{I},{J}";
    }
}
