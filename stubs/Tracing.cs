// Stand-in for the tracing libraries OpenTracing, OpenTracing.Contrib.NetCore (AddOpenTracing) and the
// Jaeger client: spans with tags, a global tracer, a no-op tracer, and a tracer whose sampled, finished
// spans are queued by a reporter and POSTed in batches, as a JSON array, to a collector endpoint.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Newtonsoft.Json;

namespace OpenTracing
{
    public interface ITracer
    {
        ISpanBuilder BuildSpan(string operationName);
    }

    public interface ISpanBuilder
    {
        ISpan Start();
    }

    public interface ISpan
    {
        ISpan SetTag(string key, int value);
        void Finish();
    }
}

namespace OpenTracing.Noop
{
    public static class NoopTracerFactory
    {
        public static ITracer Create()
        {
            return new NoopTracer();
        }

        private class NoopTracer : ITracer, ISpanBuilder, ISpan
        {
            public ISpanBuilder BuildSpan(string operationName)
            {
                return this;
            }

            public ISpan Start()
            {
                return this;
            }

            public ISpan SetTag(string key, int value)
            {
                return this;
            }

            public void Finish()
            {
            }
        }
    }
}

namespace OpenTracing.Util
{
    public static class GlobalTracer
    {
        private static ITracer registered;

        public static bool IsRegistered()
        {
            return registered != null;
        }

        /// <summary>
        /// The registered tracer, or a no-op one while none is.
        /// </summary>
        public static ITracer Instance
        {
            get
            {
                // While no tracer is registered, each read gives a new no-op tracer, so a caller
                // that keeps it never sees a tracer registered later. OpenTracing's Instance is
                // one GlobalTracer that forwards to whichever tracer is registered.
                return registered ?? Noop.NoopTracerFactory.Create();
            }
        }

        public static void Register(ITracer tracer)
        {
            // A null tracer passes without an exception and leaves nothing registered, whereas
            // OpenTracing's Register throws ArgumentNullException.
            if (Interlocked.CompareExchange(ref registered, tracer, null) != null)
            {
                throw new InvalidOperationException("A global tracer is already registered.");
            }
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class OpenTracingServiceCollectionExtensions
    {
        /// <summary>
        /// Makes the global tracer the ITracer unless one is registered.
        /// </summary>
        public static IServiceCollection AddOpenTracing(this IServiceCollection services)
        {
            // This stub only registers ITracer. The library's AddOpenTracing also traces ASP.NET
            // Core requests and HttpClient calls through diagnostic events.
            services.TryAddSingleton<OpenTracing.ITracer>(_ => OpenTracing.Util.GlobalTracer.Instance);
            return services;
        }
    }
}

namespace Jaeger
{
    using Jaeger.Reporters;
    using Jaeger.Samplers;
    using OpenTracing;

    public class Span : ISpan, ISpanBuilder
    {
        private readonly Tracer tracer;

        public string TraceId { get; } = Guid.NewGuid().ToString("N");
        public string SpanId { get; } = Guid.NewGuid().ToString("N").Substring(0, 16);

        public string ServiceName
        {
            get
            {
                return tracer.ServiceName;
            }
        }

        public string OperationName { get; }
        public DateTime StartTime { get; private set; }
        public long DurationMicroseconds { get; private set; }
        public Dictionary<string, object> Tags { get; } = new Dictionary<string, object>();

        internal Span(Tracer tracer, string operationName)
        {
            this.tracer = tracer;
            OperationName = operationName;
        }

        public ISpan Start()
        {
            StartTime = DateTime.UtcNow;
            return this;
        }

        public ISpan SetTag(string key, int value)
        {
            Tags[key] = value;
            return this;
        }

        public void Finish()
        {
            DurationMicroseconds = (long)((DateTime.UtcNow - StartTime).TotalMilliseconds * 1000);
            tracer.Finished(this);
        }
    }

    public class Tracer : ITracer
    {
        private readonly ISampler sampler;
        private readonly IReporter reporter;
        public string ServiceName { get; }

        private Tracer(string serviceName, ISampler sampler, IReporter reporter)
        {
            ServiceName = serviceName;
            this.sampler = sampler;
            this.reporter = reporter;
        }

        public ISpanBuilder BuildSpan(string operationName)
        {
            return new Span(this, operationName);
        }

        internal void Finished(Span span)
        {
            if (sampler.IsSampled(span.OperationName))
            {
                reporter.Report(span);
            }
        }

        public class Builder
        {
            private readonly string serviceName;
            private ISampler sampler = new ConstSampler(true);
            private IReporter reporter;

            public Builder(string serviceName)
            {
                this.serviceName = serviceName;
            }

            public Builder WithSampler(ISampler sampler)
            {
                this.sampler = sampler;
                return this;
            }

            public Builder WithReporter(IReporter reporter)
            {
                this.reporter = reporter;
                return this;
            }

            public Tracer Build()
            {
                return new Tracer(serviceName, sampler, reporter);
            }
        }
    }
}

namespace Jaeger.Samplers
{
    public interface ISampler
    {
        bool IsSampled(string operationName);
    }

    public class ConstSampler : ISampler
    {
        private readonly bool sample;

        public ConstSampler(bool sample)
        {
            this.sample = sample;
        }

        public bool IsSampled(string operationName)
        {
            return sample;
        }
    }
}

namespace Jaeger.Senders
{
    public interface ISender
    {
        void Send(IReadOnlyList<Span> spans);
    }
}

namespace Jaeger.Senders.Thrift
{
    public class HttpSender : ISender
    {
        private static readonly HttpClient client = new HttpClient();
        private readonly string endpoint;

        public HttpSender(string endpoint)
        {
            this.endpoint = endpoint;
        }

        public void Send(IReadOnlyList<Span> spans)
        {
            // Spans are posted as Json.NET output of the span objects, whereas Jaeger's HttpSender
            // posts Thrift-encoded batches.
            var content = new StringContent(JsonConvert.SerializeObject(spans), Encoding.UTF8, "application/json");
            client.PostAsync(endpoint, content).GetAwaiter().GetResult().EnsureSuccessStatusCode();
        }
    }
}

namespace Jaeger.Reporters
{
    using Jaeger.Senders;

    public interface IReporter
    {
        void Report(Span span);
    }

    /// <summary>
    /// Queues finished spans (dropping them while the queue is full) and sends them every flush interval.
    /// </summary>
    public class RemoteReporter : IReporter
    {
        private readonly ConcurrentQueue<Span> queue = new ConcurrentQueue<Span>();
        private readonly int maxQueueSize;
        private readonly ISender sender;
        private readonly Timer timer;

        private RemoteReporter(int maxQueueSize, TimeSpan flushInterval, ISender sender)
        {
            this.maxQueueSize = maxQueueSize;
            this.sender = sender;
            this.timer = new Timer(_ => Flush(), null, flushInterval, flushInterval);
        }

        /// <summary>
        /// Nothing here sends the spans still queued when the process stops, whereas Jaeger's
        /// reporter flushes them when it is closed.
        /// </summary>
        public void Report(Span span)
        {
            if (queue.Count < maxQueueSize)
            {
                queue.Enqueue(span);
            }
        }

        private void Flush()
        {
            var batch = new List<Span>();
            while (queue.TryDequeue(out var span))
            {
                batch.Add(span);
            }
            if (batch.Count == 0)
            {
                return;
            }
            try
            {
                sender.Send(batch);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Sending {batch.Count} spans failed: {e.Message}");
            }
        }

        public class Builder
        {
            private int maxQueueSize = 100;
            private TimeSpan flushInterval = TimeSpan.FromSeconds(1);
            private ISender sender;

            public Builder WithMaxQueueSize(int maxQueueSize)
            {
                this.maxQueueSize = maxQueueSize;
                return this;
            }

            public Builder WithFlushInterval(TimeSpan flushInterval)
            {
                this.flushInterval = flushInterval;
                return this;
            }

            public Builder WithSender(ISender sender)
            {
                this.sender = sender;
                return this;
            }

            public RemoteReporter Build()
            {
                return new RemoteReporter(maxQueueSize, flushInterval, sender);
            }
        }
    }
}
