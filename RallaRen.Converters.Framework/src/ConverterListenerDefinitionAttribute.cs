/*
 * Assembly-level attribute, usable more than once, naming one listener implementation type each
 * time; a null type is rejected at construction.
 */
using System;

namespace RallaRen
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ConverterListenerDefinitionAttribute : Attribute
    {
        public ConverterListenerDefinitionAttribute(Type listenerImplementationType)
        {
            ListenerImplementationType = listenerImplementationType ?? throw new ArgumentNullException(nameof(listenerImplementationType));
        }

        public Type ListenerImplementationType { get; }
    }
}
