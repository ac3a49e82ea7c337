using System;

namespace Common
{
    /// <summary>
    /// One instance per T, made on first use
    /// </summary>
    public class SingletonPattern<T> where T : class, new()
    {
        private static readonly Lazy<T> instance = new Lazy<T>(() => new T());

        public static T Instance => instance.Value;
    }
}
