/*
 * Creates objects in two steps: it invokes a parameterless constructor, public or not, then passes
 * the caller's arguments to InitializeObjectStatus on the new object. The generic overload takes
 * the type from its type argument. The string overload searches the loaded assemblies for a type
 * with that full name and falls back to Type.GetType. Both paths end in BuildInstance, and callers
 * reach the one shared instance through Default.
 */
using System;
using System.Linq;
using System.Reflection;
using BlobNet.Base.Interfaces;

namespace BlobNet.Base.Common
{
    internal class ObjectBuilder
    {
        private static readonly ObjectBuilder _default = new ObjectBuilder();

        #region Constructors and Destructor

        private ObjectBuilder()
        {
        }

        #endregion Constructors and Destructor

        public static ObjectBuilder Default
        {
            get { return _default; }
        }

        /// <summary>
        /// Gets the new instance.
        /// </summary>
        /// <typeparam name="TType">The type of the type.</typeparam>
        /// <returns></returns>
        public TType GetNewInstance<TType>(params object[] initializationParams)
            where TType : ILateInitializable
        {
            return (TType)BuildInstance(typeof(TType), initializationParams);
        }

        private static object BuildInstance(Type type, params object[] initializationParams)
        {
            // Only a constructor with no parameters is looked up, so any setup that needs
            // arguments has to happen in InitializeObjectStatus.
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                                           Type.EmptyTypes, null);

            if (ctor == null)
                throw new InvalidOperationException(
                    string.Format("The type {0} must have an empty constructor. It can be private", type.FullName));

            var instance = (ILateInitializable)ctor.Invoke(Type.EmptyTypes);
            instance.InitializeObjectStatus(initializationParams);

            return instance;
        } 

        /// <summary>
        /// Retriuve, the object instance
        /// </summary>
        /// <param name="fullTypeName"></param>
        /// <returns></returns>
        public object GetNewInstance(string fullTypeName, params object[] initializationParams)
        {
            var allTypes = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes(), (a, t) => t).ToList();

            // SingleOrDefault throws if two loaded types share the full name, and Type.GetType
            // with true throws when no type is found.
            var type = allTypes.SingleOrDefault(x => x.FullName == fullTypeName) ?? Type.GetType(fullTypeName, true);

            return BuildInstance(type, initializationParams);
        }
    }
}
