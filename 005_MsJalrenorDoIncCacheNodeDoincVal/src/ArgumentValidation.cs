using System;


namespace Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule
{
    public static class ArgumentValidation
    {
        /// <summary>
        /// Verifies that an argument is not null or not empty
        /// </summary>
        /// <param name="argumentName">The name of the argument being validated</param>
        /// <param name="argument">The argument</param>
        public static bool VerifyArgumentSet( string argumentName, object argument )
        {
            // The name is checked first, so a missing name throws on "argumentName" rather than on
            // the real argument.
            if ( !IsArgumentSet( argumentName ) )
            {
                throw new ArgumentNullException( "argumentName" );
            }

            if ( !IsArgumentSet( argument ) )
            {
                throw new ArgumentNullException( argumentName );
            }

            return true;
        }

        public static bool IsArgumentSet( object argument )
        {
            // Any object whose ToString() is empty or whitespace counts as unset, not only null
            // and empty strings.
            if ( argument == null || string.IsNullOrWhiteSpace( argument.ToString() ) )
            {
                return false;
            }

            return true;
        }
    }
}
