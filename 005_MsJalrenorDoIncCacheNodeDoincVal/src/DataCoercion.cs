/*
 * Converts configuration strings into typed values; a string is either looked up by key in a
 * string dictionary or passed in directly. Enums are parsed case-insensitively with Enum.Parse,
 * and other types go through their TypeDescriptor converter. ParseValue falls back to a default on
 * a missing, empty or unconvertible value, while ParseValueRequired throws. ParseStringArray
 * splits a comma-separated string and converts each piece with Convert.ChangeType.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;


namespace Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule
{
    public static class DataCoercion
    {
        public static T ParseValue<T>( IDictionary<string, string> dict, string key, T defaultValue )
        {
            ArgumentValidation.VerifyArgumentSet( "dict", dict );
            ArgumentValidation.VerifyArgumentSet( "key", key );

            string str;
            // A missing key leaves str null, which ParseValue treats like an empty value, so the
            // default comes back.
            dict.TryGetValue( key, out str );
            return ParseValue( str, defaultValue );
        }

        public static T ParseValueRequired<T>( IDictionary<string, string> dict, string key )
        {
            ArgumentValidation.VerifyArgumentSet( "dict", dict );
            ArgumentValidation.VerifyArgumentSet( "key", key );

            string str;
            dict.TryGetValue( key, out str );
            return ParseValueRequired<T>( key, str );
        }

        public static T ParseValueRequired<T>( string key, string value )
        {
            ArgumentValidation.VerifyArgumentSet( "key", key );

            // Null and empty values end at the ArgumentNullException below, named after the key.
            // So do values whose type converter can't take a string.
            if ( !string.IsNullOrEmpty( value ) )
            {
                try
                {
                    if ( typeof ( T ).IsEnum )
                    {
                        return (T)Enum.Parse( typeof ( T ), value, true );
                    }

                    TypeConverter converter = TypeDescriptor.GetConverter( typeof ( T ) );
                    if ( converter.CanConvertFrom( value.GetType() ) )
                    {
                        return (T)converter.ConvertFrom( value );
                    }
                }
                catch ( Exception ex )
                {
                    // Parse failures are rewrapped with the key in the message and the original
                    // exception kept as the inner one.
                    throw new ArgumentException( string.Format( "ParseValueRequired failed to parse value for key {0}", key ), ex );
                }
            }

            throw new ArgumentNullException( key );
        }

        public static T ParseValue<T>( string value, T defaultValue )
        {
            T retVal = defaultValue;
            if ( !string.IsNullOrEmpty( value ) )
            {
                try
                {
                    if ( typeof ( T ).IsEnum )
                    {
                        retVal = (T)Enum.Parse( typeof ( T ), value, true );
                    }
                    else
                    {
                        TypeConverter converter = TypeDescriptor.GetConverter( typeof ( T ) );
                        // Any conversion failure is swallowed. ParseValue<int>("abc", 5) returns
                        // 5, while ParseValue<int>("12", 5) returns 12.
                        retVal = converter.CanConvertFrom( value.GetType() ) ? (T)converter.ConvertFrom( value ) : defaultValue;
                    }
                }
                catch ( Exception )
                {
                    retVal = defaultValue;
                }
            }

            return retVal;
        }

        public static T[] ParseStringArrayRequired<T>( IDictionary<string, string> dict, string key )
        {
            ArgumentValidation.VerifyArgumentSet( "dict", dict );
            ArgumentValidation.VerifyArgumentSet( "key", key );

            string str;
            // A missing key passes null to ParseStringArray, whose Split call then throws instead
            // of returning an empty array.
            dict.TryGetValue( key, out str );
            return ParseStringArray<T>( str );
        }

        public static T[] ParseStringArray<T>( string s )
        {
            // Pieces are not trimmed and empty pieces are not removed. "1,2,3" as int gives [1, 2,
            // 3], while an empty string yields one empty piece that ChangeType must convert.
            // Conversion uses the current culture.
            var strings = s.Split( ',' );
            var arr = new T[strings.Length]; // array to hold the results
            for ( int i = 0; i < strings.Length; ++i ) // loop over the sub-strings
            {
                arr[i] = (T)Convert.ChangeType( strings[i], typeof ( T ) ) ; // convert the substring and store in the i-th place in our array
            }
            return arr;
        }
    }
}
