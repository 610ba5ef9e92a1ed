/*
 * Password, lockout and user rules for local accounts, with strict defaults, turned into ASP.NET
 * Core Identity options.
 */
using Microsoft.AspNetCore.Identity;
using System;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.Storage.Native
{
    public class NativeAuthenticationSettings
    {
        public bool RequireUniqueEmail { get; set; } = true;
        public bool RequireDigit { get; set; } = true;
        public int RequiredLength { get; set; } = 6;
        public bool RequireLowercase { get; set; } = true;
        public bool RequireUppercase { get; set; } = true;
        public bool RequireNonAlphanumeric { get; set; } = true;
        public int RequiredUniqueChars { get; set; } = 3;
        public bool NewUsersCanBeLockedOut { get; set; } = true;
        /// <summary>
        /// GetIdentityOptions uses this as the minutes part of a TimeSpan, so the default of 5
        /// gives a lockout of 00:05:00.
        /// </summary>
        public int DefaultLockoutMinutes { get; set; } = 5;
        public int MaxFailedLoginAttempts { get; set; } = 5;

        /// <summary>
        /// Builds a new IdentityOptions on each call and copies every setting above into the
        /// matching Password, Lockout or User option. All other options keep their framework
        /// defaults.
        /// </summary>
        public IdentityOptions GetIdentityOptions()
        {
            return new IdentityOptions()
            {
                Password =
                {
                    RequireDigit = RequireDigit,
                    RequireLowercase = RequireLowercase,
                    RequireNonAlphanumeric = RequireNonAlphanumeric,
                    RequireUppercase = RequireUppercase,
                    RequiredLength = RequiredLength,
                    RequiredUniqueChars = RequiredUniqueChars
                },
                Lockout =
                {
                    AllowedForNewUsers = NewUsersCanBeLockedOut,
                    DefaultLockoutTimeSpan = new TimeSpan(0,0,DefaultLockoutMinutes,0,0),
                    MaxFailedAccessAttempts = MaxFailedLoginAttempts,
                },
                User =
                {
                    RequireUniqueEmail = RequireUniqueEmail
                }
            };
        }
    }
}
