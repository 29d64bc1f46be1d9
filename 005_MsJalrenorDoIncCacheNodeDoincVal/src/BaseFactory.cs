using System;
using System.Web;


namespace Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule
{
    /// <summary>
    /// Factory for creating objects.
    /// </summary>
    public abstract class BaseFactory
    {
        /// <summary>
        /// Invoked before the type mapping; returning null, or an object not assignable to the
        /// requested type, falls through to CreateInternal.
        /// </summary>
        public OnCreateEventHandler OnCreate;

        /// <summary>
        /// Creates an instance of type T (specified by the client)
        /// </summary>
        /// <typeparam name="T">The type of object to create</typeparam>
        /// <returns>A new object of type T</returns>
        public T Create<T>() where T : class
        {
            // If the event handler has been specified, then fire the event to allow the client to
            // specify objects for particular types without creating a custom factory.
            if ( OnCreate != null )
            {
                // The as-cast turns a wrong-typed handler result into null, so it is treated as
                // unhandled.
                T ret = OnCreate( typeof ( T ) ) as T;
                if ( ret != null )
                {
                    return ret;
                }
            }

            // No callback, or it was not handled; so create the object using our type mapping.
            T obj = CreateInternal( typeof ( T ) ) as T;
            if ( obj != null )
            {
                return obj;
            }

            // Reached when neither the handler nor the mapping can supply an instance of T.
            throw new InvalidOperationException( "Unknown object type requested." );
        }

        public T CreateWithTypeName<T>( string className ) where T : class
        {
            // -1 is only a marker value passed through to the experimentId overload.
            return CreateWithTypeName<T>( className, -1 );
        }

        public T CreateWithTypeName<T>( string className, long experimentId ) where T : class
        {
            Type type = typeof(T);
            if ( !string.IsNullOrWhiteSpace( className ) )
            {
                // Type.GetType returns null for a name it cannot resolve, which the check below
                // turns into an exception.
                type = Type.GetType( className );
            }

            if ( type == null )
            {
                throw new InvalidOperationException( string.Format( "Could not resolve class name: {0}.", className ) );
            }

            // If the event handler has been specified, then fire the event to allow the client to
            // specify objects for particular types without creating a custom factory.
            if ( OnCreate != null )
            {
                T ret = OnCreate( type ) as T;
                if ( ret != null )
                {
                    return ret;
                }
            }

            // Goes through the experimentId overload, so a mapped type that lacks a matching
            // constructor fails here.
            T obj = CreateInternal( type, experimentId ) as T;
            if ( obj == null )
            {
                throw new InvalidOperationException( string.Format( "Failed to create an object for the specified class name: {0}.", className ) );
            }

            return obj;
        }

        protected virtual object CreateInternal( Type type, long experimentId )
        {
            return CreateInternal( type );
        }

        /// <summary>
        /// Creates an instance of type T (specified by the client)
        /// </summary>
        /// <param name="type">The type of object to create</param>
        /// <returns>A new object of type T</returns>
        protected abstract object CreateInternal( Type type );
    }
}
