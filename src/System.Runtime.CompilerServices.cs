/*
 * Declares the attribute that the compiler recognises by name to run StartModule as a module
 * initializer.
 */
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
