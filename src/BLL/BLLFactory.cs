/*
 * Gives each type T one shared instance, built by its parameterless constructor.
 */
namespace CydeDex.BLL
{
    /// <summary>
    /// BLL单例
    /// </summary>
    public class BLLFactory<T> where T : new()
    {
        public static readonly T Instance = new T();
    }
}
