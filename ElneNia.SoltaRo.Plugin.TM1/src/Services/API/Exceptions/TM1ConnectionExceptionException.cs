/*
 * Wraps a failure in an ApplicationException whose message depends on the cause: the two-argument
 * constructor checks whether the inner exception is a UserCannotCreateObjectsException, and for
 * that case asks a non-admin to log in as an Administrator or tells an admin to contact support;
 * any other cause, and the one-argument constructor, yields a generic load-failure text ending
 * with the inner exception's message.
 */
using System;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.API.Exceptions
{
    public class TM1ConnectionExceptionException : ApplicationException
    {
        public TM1ConnectionExceptionException(bool isAdmin, Exception ex) : base(CreateErrorMessage(isAdmin, ex), ex)
        {
        }

        public TM1ConnectionExceptionException(Exception ex) : base(CreateErrorMessage(ex), ex)
        {
        }

        private static string CreateErrorMessage(Exception ex)
        {
            return $"SoltaRo failed to load please contact support@vendor.example for assistance. {ex.Message}";
        }
        
        private static string CreateErrorMessage(bool isAdmin, Exception ex)
        {
            var isUserCannotCreateObjectsException = ex is UserCannotCreateObjectsException;
            if (isUserCannotCreateObjectsException && !isAdmin)
            {
                return "Failed to create SoltaRo objects because an Administrator is required on first use. Please login as an Administrator to proceed";
            }

            if (isUserCannotCreateObjectsException)
            {
                return "Failed to create SoltaRo objects please contact support@vendor.example for assistance.";
            }
            
            return $"SoltaRo failed to load please contact support@vendor.example for assistance. {ex.Message}";
        }
    }
}
