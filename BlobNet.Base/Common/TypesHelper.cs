using System;

using BlobNet.Base.Enums;

namespace BlobNet.Base.Common
{
    /// <summary>
    /// Helpers to inspect and build types.
    /// </summary>
    internal static class TypesHelper
    {
        /// <summary>
        /// Builds the generic wrapper type using the generic arguments of the source type.
        /// </summary>
        /// <param name="sourceType">The generic source type.</param>
        /// <param name="destinationWrapper">The open generic type to close.</param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException">sourceType is not generic</exception>
        public static Type GetGenericType(Type sourceType, Type destinationWrapper)
        {
            // Non-generic types are rejected, so MakeGenericType only ever receives generic
            // arguments.
            if (!sourceType.IsGenericType)
            {
                throw new InvalidOperationException("sourceType is not generic");
            }

            Type[] genericArguments;
            return GetGenericType(sourceType, destinationWrapper, out genericArguments);
        }

        /// <summary>
        /// Builds the generic wrapper type using the generic arguments of the source type, returning those arguments.
        /// </summary>
        /// <param name="sourceType">The generic source type.</param>
        /// <param name="destinationWrapper">The open generic type to close.</param>
        /// <param name="genericArguments">The generic arguments of the source type.</param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException">sourceType is not generic</exception>
        public static Type GetGenericType(Type sourceType, Type destinationWrapper, out Type[] genericArguments)
        {
            if (!sourceType.IsGenericType)
            {
                throw new InvalidOperationException("sourceType is not generic");
            }

            genericArguments = sourceType.GetGenericArguments();
            // The wrapper must take as many type parameters as the source has: List<int> and
            // IList<> give IList<int>.
            return destinationWrapper.MakeGenericType(genericArguments);
        }

        /// <summary>
        /// Gets the kind of value held by the given object.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public static PropertyValueType GetPropertyValueType(object value)
        {
            // null maps to Value: a plain value with nothing in it, so a property can be cleared.
            var valueType = PropertyValueType.Value;

            if (value != null)
            {
                var type = value.GetType();
                valueType = GetPropertyValueType(type);
            }

            return valueType;
        }

        /// <summary>
        /// Gets the kind of value for the given type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public static PropertyValueType GetPropertyValueType(Type type)
        {
            var valueType = PropertyValueType.NotSupported;

            // Enums are checked first because they are value types too and would otherwise be
            // counted as Value.
            if (type.IsEnum)
            {
                valueType = PropertyValueType.Enumeration;
            }
            else if (type.IsValueType || type == typeof(string))
            {
                // string is treated as a plain value even though it is a reference type.
                valueType = PropertyValueType.Value;
            }
            else if (typeof(BlobPart).IsAssignableFrom(type))
            {
                valueType = PropertyValueType.Entity;
            }
            else if (type.IsArray && type.HasElementType && type.GetElementType().IsValueType)
            {
                valueType = PropertyValueType.Value;
            }

            return valueType;
        }
    }
}
