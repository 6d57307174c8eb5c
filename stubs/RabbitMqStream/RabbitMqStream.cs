// Stand-in for the RabbitMQ stream provider package, which is not served: AddRabbitMqStream registers Orleans'
// simple message stream provider under the same name. The broker settings are kept as named options; no broker is used.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Orleans.Configuration;
using System;

namespace Orleans.Hosting
{
    public static class RabbitMqStreamExtensions
    {
        public static IClientBuilder AddRabbitMqStream(this IClientBuilder builder, string name, Action<RabbitMqStreamConfigurator> configure)
        {
            return builder
                .AddSimpleMessageStreamProvider(name)
                .ConfigureServices(services => configure?.Invoke(new RabbitMqStreamConfigurator(services.AddOptions<RabbitMqOptions>(name))));
        }
    }

    public class RabbitMqStreamConfigurator
    {
        private readonly OptionsBuilder<RabbitMqOptions> options;

        public RabbitMqStreamConfigurator(OptionsBuilder<RabbitMqOptions> options) => this.options = options;

        public RabbitMqStreamConfigurator ConfigureRabbitMq(Action<OptionsBuilder<RabbitMqOptions>> configure)
        {
            configure(options);
            return this;
        }
    }
}

namespace Orleans.Configuration
{
    public class RabbitMqOptions
    {
        public RabbitMqConnection Connection { get; set; } = new RabbitMqConnection();
        public string ConnectionName { get; set; }
        public string QueueNamePrefix { get; set; }
        public bool UseQueuePartitioning { get; set; }
        public int NumberOfQueues { get; set; }
    }

    public class RabbitMqConnection
    {
        public string HostName { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
