/*
 * Supplies the static, in-memory IdentityServer4 setup that Startup registers: four API resources,
 * four matching API scopes, the standard openid and profile identity resources, and one client per
 * API. Each client may use only the resource-owner password grant and may request only its own API
 * scope plus offline_access, openid and profile. A token issued to one client therefore grants
 * access to one API. Every getter builds a new list on each call, so callers never share or change
 * a common instance.
 */
using IdentityServer4;
using IdentityServer4.Models;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace OAuthBussiness.Config
{
    /// <summary>
    /// Read once at startup through the AddInMemory registrations in Startup. Nothing here comes
    /// from configuration files, so changing a client, resource or scope means a rebuild.
    /// </summary>
    public static class OAuthConfig
    {
        /// <summary>
        /// Each entry pairs a name with a display name. The names line up with the scope names in
        /// Scopes and with the API scope in each client's AllowedScopes, so keep all three in step
        /// when adding or renaming an API.
        /// </summary>
        public static IEnumerable<ApiResource> Apis 
        { 
            get 
            {
                // A new list is built on every read, so changing the returned collection has no
                // effect on later reads.
                return new List<ApiResource>() 
                {
                    new ApiResource("wuye", "tw.wuye"),
                    new ApiResource("shop", "tw.shop"),
                    new ApiResource("service", "tw.service"),
                    new ApiResource("dichan", "tw.dichan"),
                }; 
            } 
        }

        public static IEnumerable<Client> Clients 
        { 
            get 
            {
                // The four clients differ only in ClientId, ClientName, the one API scope they may
                // request and, for the first client, a longer sliding refresh window. All of them
                // issue JWT access tokens. AllowOfflineAccess lets a client get a refresh token
                // when it also requests offline_access.
                return new List<Client>()
                {
                     new Client
                    {
                        // Lifetimes are in seconds. 30 * 24 * 60 * 60 = 2,592,000, which is 30
                        // days, for both the access token and the absolute refresh-token cap. With
                        // sliding expiration, each refresh renews the refresh token for the
                        // sliding window: 15 days (1,296,000 s) for this client and 7 days
                        // (604,800 s) for the others. The renewal never goes past the 30-day
                        // absolute limit counted from first issue. Callers send this ClientId as
                        // client_id together with the matching secret.
                        ClientId = "tw.wuye",
                        ClientName="TW Wuye Clent",
                        ClientSecrets =
                        {
                            new Secret("CLIENT_SECRET".Sha256())
                        },
                        AccessTokenType = AccessTokenType.Jwt,
                        AllowedGrantTypes = GrantTypes.ResourceOwnerPassword,
                        AccessTokenLifetime = 30 * 24 * 60 * 60,
                        AbsoluteRefreshTokenLifetime = 30 * 24 * 60 * 60,
                        RefreshTokenExpiration = TokenExpiration.Sliding,
                        SlidingRefreshTokenLifetime = 15 * 24 * 60 * 60,
                        AllowOfflineAccess = true,
                        AllowedScopes = { "wuye", "offline_access", "openid", "profile" },
                    },
                     new Client
                    {
                        ClientId = "tw.shop",
                        ClientName="TW Shop Clent",
                        ClientSecrets =
                        {
                            new Secret("CLIENT_SECRET".Sha256())
                        },
                        AccessTokenType = AccessTokenType.Jwt,
                        AllowedGrantTypes = GrantTypes.ResourceOwnerPassword,
                        AccessTokenLifetime = 30 * 24 * 60 * 60,
                        AbsoluteRefreshTokenLifetime = 30 * 24 * 60 * 60,
                        RefreshTokenExpiration = TokenExpiration.Sliding,
                        SlidingRefreshTokenLifetime = 7 * 24 * 60 * 60,
                        AllowOfflineAccess = true,
                        AllowedScopes = { "shop", "offline_access", "openid", "profile" },
                    },
                    new Client
                    {
                        ClientId = "tw.service",
                        ClientName="TW Service Clent",
                        ClientSecrets =
                        {
                            new Secret("CLIENT_SECRET".Sha256())
                        },
                        AccessTokenType = AccessTokenType.Jwt,
                        AllowedGrantTypes = GrantTypes.ResourceOwnerPassword,
                        AccessTokenLifetime = 30 * 24 * 60 * 60,
                        AbsoluteRefreshTokenLifetime = 30 * 24 * 60 * 60,
                        RefreshTokenExpiration = TokenExpiration.Sliding,
                        SlidingRefreshTokenLifetime = 7 * 24 * 60 * 60,
                        AllowOfflineAccess = true,
                        AllowedScopes = { "service", "offline_access", "openid", "profile" },
                    },
                     new Client
                    {
                        ClientId = "tw.dichan",
                        ClientName="TW Service Clent",
                        ClientSecrets =
                        {
                            new Secret("CLIENT_SECRET".Sha256())
                        },
                        AccessTokenType = AccessTokenType.Jwt,
                        AllowedGrantTypes = GrantTypes.ResourceOwnerPassword,
                        AccessTokenLifetime = 30 * 24 * 60 * 60,
                        AbsoluteRefreshTokenLifetime = 30 * 24 * 60 * 60,
                        RefreshTokenExpiration = TokenExpiration.Sliding,
                        SlidingRefreshTokenLifetime = 7 * 24 * 60 * 60,
                        AllowOfflineAccess = true,
                        AllowedScopes = { "dichan", "offline_access", "openid", "profile" },
                    },
                }; 
            } 
        }

        /// <summary>
        /// These are the scopes a token request can name. IdentityServer accepts a requested scope
        /// only if it is listed here and also in the client's AllowedScopes.
        /// </summary>
        public static List<ApiScope> Scopes
        {
            get
            {
                // Scope names must stay unique, because a scope is looked up by its name.
                List<ApiScope> apiScopes = new List<ApiScope>()
                {
                    new ApiScope { Name = "wuye", Description = "tw.wuye" },
                    new ApiScope { Name = "shop", Description = "tw.shop" },
                    new ApiScope { Name = "service", Description = "tw.service" },
                    new ApiScope { Name = "dichan", Description = "tw.dichan" },
                };

                return apiScopes;
            }
        }

        /// <summary>
        /// OpenId must be registered so clients can request the openid scope. Profile backs the
        /// profile scope that every client lists.
        /// </summary>
        public static List<IdentityResource> IdentityResources
        {
            get
            {
                // Built fresh per read, like the other getters.
                return new List<IdentityResource>() 
                { 
                    new IdentityResources.OpenId(), 
                    new IdentityResources.Profile(), 
                };
            }
        }
    }
}
