// Stand-in for the IdentityServer4 4.x members that the served 3.0.0 lacks (ApiScope, AddInMemoryApiScopes).
// In 3.0.0 each ApiResource(name, displayName) already carries the scope of its own name, so the scopes
// wuye, shop, service and dichan are requestable through OAuthConfig.Apis; this list is only registered.
// The 4.x token endpoint also writes a null custom response entry (the validator's "data") as JSON null,
// where 3.0.0 throws on it; AddInMemoryApiScopes therefore wraps the token request validator to hand it on as one.
using IdentityServer4.Models;
using IdentityServer4.Validation;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;

namespace IdentityServer4.Models
{
    public class ApiScope
    {
        public string Name { get; set; }

        public string Description { get; set; }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class ApiScopeBuilderExtensions
    {
        public static IIdentityServerBuilder AddInMemoryApiScopes(this IIdentityServerBuilder builder, IEnumerable<ApiScope> scopes)
        {
            builder.Services.AddSingleton(scopes);

            ServiceDescriptor validator = builder.Services.Last(service => service.ServiceType == typeof(ITokenRequestValidator));
            builder.Services.AddTransient<ITokenRequestValidator>(provider => new NullCustomEntryValidator((ITokenRequestValidator)ActivatorUtilities.CreateInstance(provider, validator.ImplementationType)));
            return builder;
        }

        class NullCustomEntryValidator : ITokenRequestValidator
        {
            readonly ITokenRequestValidator inner;

            public NullCustomEntryValidator(ITokenRequestValidator inner)
            {
                this.inner = inner;
            }

            public async Task<TokenRequestValidationResult> ValidateRequestAsync(NameValueCollection parameters, ClientSecretValidationResult clientValidationResult)
            {
                TokenRequestValidationResult result = await inner.ValidateRequestAsync(parameters, clientValidationResult);
                foreach (string key in result.CustomResponse?.Keys.ToList() ?? new List<string>())
                {
                    result.CustomResponse[key] = result.CustomResponse[key] ?? JValue.CreateNull();
                }
                return result;
            }
        }
    }
}
