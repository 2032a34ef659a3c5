/*
 * Registers the CRM integration's services with Autofac. These are one IHttpClientFactory, the
 * three HTTP client providers and their factory, the SQL and NoSQL client factories, the template
 * processor with its factory and option storage, and the queue, chain factory and two optional
 * services. Types registered without SingleInstance get Autofac's default of a new instance on
 * each resolve.
 */
using System.Net.Http;
using Autofac;
using Microsoft.Extensions.DependencyInjection;
using OptionalServicesLib;

namespace CrmIntegration
{
    /// <summary>
    /// Autofac registrations of the CRM integration; the call-ended events come from the call-history
    /// receiver's module.
    /// </summary>
    public class CrmIntegrationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            // The IHttpClientFactory is built here once from its own ServiceCollection and
            // registered as an instance, so every resolve shares it; the service provider that
            // built it is not kept.
            builder.RegisterInstance(new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>());

            /* HTTP clients for the template's authentication */
            builder.RegisterType<NoAuthHttpClientProvider>();
            builder.RegisterType<BasicAuthHttpClientProvider>();
            builder.RegisterType<ScenarioAuthHttpClientProvider>();
            builder.RegisterType<HttpClientProviderFactory>();

            /* Databases */
            builder.RegisterType<SqlClientFactory>().As<ISQLClientFactory>().SingleInstance();
            builder.RegisterType<NoSqlClientFactory>().As<INoSQLClientFactory>().SingleInstance();

            /* Processors of the active template */
            builder.RegisterType<CrmProcessor>();
            builder.RegisterType<PbxOptionsStorage>().As<IOptionsStorage>().SingleInstance();
            builder.RegisterType<CrmProcessorFactory>().As<ICrmProcessorFactory>().SingleInstance();

            /* Services */
            builder.RegisterType<CrmProcessorQueue>().SingleInstance();
            builder.RegisterType<ProcessorChainFactory>().SingleInstance();
            builder.RegisterType<NumberProcessorService>().As<IOptionalService>().SingleInstance();
            builder.RegisterType<JournalingService>().As<IOptionalService>().SingleInstance();
        }
    }
}
