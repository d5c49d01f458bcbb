/*
 * Wires IdentityServer4 into the app. Logging providers are reset and rebuilt, then IdentityServer
 * is registered with the in-memory identity resources, API resources, scopes and clients from
 * OAuthConfig, the custom profile service and the password validator. The request pipeline serves
 * only IdentityServer endpoints, plus the developer exception page in Development.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using OAuthBussiness.Config;
using OAuthBussiness.Service;
using OAuthBussiness.Validator;

namespace OAuthBussiness
{
    public class Startup
    {
        public void ConfigureServices(IServiceCollection services)
        {
            ConfigureLogging(services);

            // AddDeveloperSigningCredential creates a signing key on first run and by default
            // keeps it in a file in the working directory. Tokens signed earlier stay verifiable
            // after a restart only while that file is kept.
            services.AddIdentityServer().AddDeveloperSigningCredential().AddInMemoryIdentityResources(OAuthConfig.IdentityResources).AddInMemoryApiResources(OAuthConfig.Apis).AddInMemoryApiScopes(OAuthConfig.Scopes).AddInMemoryClients(OAuthConfig.Clients).AddProfileService<ProfileService>().AddResourceOwnerValidator<ResourceOwnerPasswordValidator>();
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            // This is the only middleware added, so any path outside IdentityServer's endpoints
            // gets no handler.
            app.UseIdentityServer();
        }

        public void ConfigureLogging(IServiceCollection services)
        {
            services.AddLogging(configure =>  //注入必要的服务
            {
                configure.ClearProviders();  //移除已经配置的日志工厂
                configure.AddConsole();
                configure.AddDebug();
                configure.AddEventSourceLogger();
                // Categories that begin with System or Microsoft log only at Warning and above.
                // All other categories keep the default minimum level.
                configure.AddFilter("System", LogLevel.Warning);
                configure.AddFilter("Microsoft", LogLevel.Warning);

                // The log4net file is looked up in the process working directory rather than in
                // the executable's folder, so the directory the app is started from decides which
                // file is read.
                string path = System.IO.Directory.GetCurrentDirectory();
                configure.AddLog4Net(path + "/log4net.config");
            });
        }
    }
}
