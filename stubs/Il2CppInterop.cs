// Stand-in for Il2CppInterop: only the base of every wrapped game object and its cast.

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        /// <summary>
        /// Null when the object is no T, as the interop cast answers for a wrapped object of
        /// another class.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase
        {
            return this as T;
        }
    }
}
