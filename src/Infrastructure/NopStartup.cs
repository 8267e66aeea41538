/*
 * Registers the plugin's services with dependency injection at startup. This includes a typed HTTP
 * client for Skroutz calls, scoped services and a model factory, transient validators for the
 * account and configuration models, and a logger constructed with true. Configure adds nothing to
 * the request pipeline.
 */
using FluentValidation;
using MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Skroutz.Areas.Admin.Validators;
using MelveVo.Plugin.Marketplace.Skroutz.Logger;
using MelveVo.Plugin.Marketplace.Skroutz.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Infrastructure.Extensions;

namespace MelveVo.Plugin.Marketplace.Skroutz.Infrastructure
{
    public class NopStartup : INopStartup
    {
        public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            // As a typed client, SkroutzHttpClient receives its HttpClient from the client
            // factory, and WithProxy further configures that client.
            services.AddHttpClient<SkroutzHttpClient>().WithProxy();

            services.AddScoped<SkroutzManager>();
            services.AddScoped<SkroutzAccountService>();
            services.AddScoped<SkroutzProductService>();
            services.AddScoped<SkroutzOrderService>();
            services.AddScoped<SkroutzWebhookService>();
            services.AddScoped<SkroutzLogService>();
            services.AddScoped<SkroutzFeedBuilder>();
            services.AddScoped<SkroutzModelFactory>();
            // Validators are transient, so every resolution gets a new instance.
            services.AddTransient<IValidator<AccountModel>, AccountValidator>();
            services.AddTransient<IValidator<ConfigurationModel>, ConfigurationValidator>();
            services.AddScoped<TestDataPlugin>();


            // Uses a factory lambda because the logger is built with an explicit constructor
            // argument rather than resolved from the container.
            services.AddScoped<ZENDATRALogger>(_ => new ZENDATRALogger(true));
        }

        public void Configure(IApplicationBuilder application)
        {
        }

        /// <summary>
        /// Order places this startup relative to the other INopStartup implementations.
        /// </summary>
        public int Order => 3000;
    }
}
