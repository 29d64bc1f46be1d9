using System;
using System.Collections.Generic;


namespace Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule
{
    public class SimpleFactory : BaseFactory
    {

        // Simple way to pass key/value pairs to the factory
        protected static IDictionary<string, string> kviValues;

        Dictionary<Type, Type> interfaceTypeMapping = new Dictionary<Type, Type>();

        public SimpleFactory( Type interfaceType, Type instanceType )
        {
            interfaceTypeMapping = new Dictionary<Type, Type>();
            interfaceTypeMapping.Add( interfaceType, instanceType );
        }

        public SimpleFactory( IDictionary<Type, Type> newMapping )
        {
            interfaceTypeMapping = new Dictionary<Type, Type>( newMapping );
        }


        /// <summary>
        /// Creates an instance of type T (specified by the client)
        /// </summary>
        /// <param name="type">The type of object to create</param>
        /// <returns>A new object of type T</returns>
        protected override object CreateInternal( Type type )
        {
            // No callback, or it was not handled; so create the object using our type mapping.
            if ( !interfaceTypeMapping.ContainsKey( type ) )
            {
                // Null signals "not mapped" so BaseFactory can raise its own error.
                return null;
            }

            var newType = interfaceTypeMapping[type];
            return Activator.CreateInstance( newType );
             
        }

        protected override object CreateInternal( Type type, long experimentId )
        {
            // No callback, or it was not handled; so create the object using our type mapping.
            if ( !interfaceTypeMapping.ContainsKey( type ) )
            {
                return null;
            }

            var newType = interfaceTypeMapping[type];
            // Requires the mapped type to have a public constructor taking a long.
            return Activator.CreateInstance( newType, experimentId );
             
        }

        public void Init( IDictionary<string, string> values )
        {
            // Copied so later changes to the caller's dictionary do not affect the factory.
            kviValues = new Dictionary<string, string>( values );
            var mapping = InitInternal( values );
            // A null mapping from InitInternal keeps the mapping given to the constructor.
            if ( mapping != null )
            {
                interfaceTypeMapping = new Dictionary<Type, Type>( mapping );
            }

        }

        protected virtual IDictionary<Type, Type> InitInternal( IDictionary<string, string> values )
        {
            return null;
        }

        public static void SetKVI( IDictionary<string, string> values )
        {
            kviValues = new Dictionary<string, string>( values );
        }
    }
}
