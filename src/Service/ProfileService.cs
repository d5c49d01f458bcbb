/*
 * Decides which claims go into issued tokens and whether a subject counts as active. It copies
 * every claim of the authenticated subject into the token, including the role, id and appid/openid
 * claims that the password validator attached, and it treats every subject as active.
 */
using IdentityServer4.Models;
using IdentityServer4.Services;
using IdentityServer4.Validation;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using OAuthBussiness.Config;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OAuthBussiness.Service
{
    public class ProfileService : IProfileService
    {
        public async Task GetProfileDataAsync(ProfileDataRequestContext context)
        {
            try
            {
                // Copies all subject claims whatever context.RequestedClaimTypes asks for, so
                // every requested token carries the full set.
                context.IssuedClaims = context.Subject.Claims.ToList();
            }
            catch (Exception e) { }
        }

        public async Task IsActiveAsync(IsActiveContext context)
        {
            // No account state is checked here, so this service never blocks token issuance or
            // refresh.
            context.IsActive = true;
        }
    }
}
