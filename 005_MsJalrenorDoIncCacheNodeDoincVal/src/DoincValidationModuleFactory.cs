/*
 * Type factory for the validation module core. It maps the core interface, and the v1 class
 * itself, to the v1 implementation, and lets the key/value settings in kviValues pick the core
 * version.
 */
using System;
using System.Collections.Generic;


namespace Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule
{
    public class DoincValidationModuleFactory : SimpleFactory
    {
        public DoincValidationModuleFactory()
            : base( Mappings() )
        {
        }

        static IDictionary<Type, Type> Mappings()
        {
            IDictionary<Type, Type> dict = new Dictionary<Type, Type>();

            dict.Add( typeof ( IDoincValidationModuleCore ), typeof ( v1.DoincValidationModuleCore ) );
            dict.Add( typeof ( v1.DoincValidationModuleCore ), typeof ( v1.DoincValidationModuleCore ) );

            return dict;
        }

        protected override object CreateInternal( Type type )
        {
            // Without settings from SetKVI or Init, and for any type other than the interface, the
            // plain mapping lookup applies.
            if ( kviValues == null || type != typeof( IDoincValidationModuleCore ) )
                return base.CreateInternal( type );

            // Only "v1" is matched. A missing or different value falls back to the mapping for the
            // interface, which also yields v1.
            switch ( DataCoercion.ParseValue<string>( kviValues, "DoincValidationModuleCore_Core_Version", string.Empty ) )
            {
                case "v1":
                    return base.CreateInternal( typeof( v1.DoincValidationModuleCore ) );
            }

            return base.CreateInternal( type );
        }

        /// <summary>
        /// Created during type initialization, so the mappings exist before the first Create call
        /// through Instance.
        /// </summary>
        public static DoincValidationModuleFactory Instance = new DoincValidationModuleFactory();
    }
}
