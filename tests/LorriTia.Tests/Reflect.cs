using System.Reflection;

namespace LorriTia.Tests
{
    /// <summary>
    /// Calls a view model's or service's private step as it stands.
    /// </summary>
    internal static class Reflect
    {
        public static object Call(object target, string method, params object[] arguments)
        {
            try
            {
                return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(target, arguments);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }
    }
}
