/*
 * Reads the sampling settings and, when a percentage from 0 to 100 is set, rebuilds the default
 * telemetry sink's processor chain with sampling. If excluded categories or a minimum severity are
 * configured, an ExtendedSamplingTelemetryProcessor goes into the chain ahead of the sampler and
 * sets matching items' sampling percentage to 100. Excluded telemetry types go straight to the
 * sampler. ConfigureAppInsights resolves everything from ApplicationServices, so it needs the
 * built service provider.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;

namespace Oblatix.ManicTime.Server.AppInsights;

public static class AppInsightsConfigurationExtensions
{
	public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
	{
		var options = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>();
		var settings = options.Value;
		// A null Percentage fails both comparisons, so no processors are added; 25 passes, while
		// 150 or -1 skips sampling entirely.
		if (settings.Percentage >= 0.0d && settings.Percentage <= 100)
		{
			var builder = app.ApplicationServices.GetService<TelemetryConfiguration>().DefaultTelemetrySink.TelemetryProcessorChainBuilder;
			if (settings.ExcludedCategories != null || settings.ExcludedMinSeverityLevel.HasValue)
			{
				// Registered before UseSampling, so this processor runs first and its percentage
				// change is already set when the sampler sees the item.
				builder.Use(a => new ExtendedSamplingTelemetryProcessor(a, settings.ExcludedCategories, settings.ExcludedMinSeverityLevel));
			}
			// Types are joined with semicolons, the separator UseSampling splits on; for example
			// ["Request","Trace"] becomes "Request;Trace".
			string excludedTypes = settings.ExcludedTypes == null ? null : string.Join(";", settings.ExcludedTypes);
			builder
				.UseSampling(settings.Percentage.Value, excludedTypes)
				.Build();
			var logger = app.ApplicationServices.GetService<ILoggerFactory>().CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName);
			logger.LogInformation($"Sampling enabled: {settings.ToJson()}");
		}

		return app;
	}
}

public class AppInsightsSamplingSettings
{
	public double? Percentage { get; set; }
	public string[] ExcludedTypes { get; set; }
	public string[] ExcludedCategories { get; set; }
	public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
}

public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
{
	private readonly ITelemetryProcessor _next;
	private readonly string[] _excludedCategories;
	private readonly SeverityLevel? _excludedMinSeverityLevel;

	public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next, string[] excludedCategories, SeverityLevel? excludedMinSeverityLevel)
	{
		// Only next is required; null categories or level just switch that exclusion off.
		this._next = next ?? throw new ArgumentNullException(nameof(next));

		_excludedCategories = excludedCategories;
		_excludedMinSeverityLevel = excludedMinSeverityLevel;
	}

	public void Process(ITelemetry telemetry)
	{
		if (telemetry is ISupportSampling supportSampling)
		{
			if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
			{
				// Items are tagged, not sent early; the chain still decides what happens next.
				supportSampling.SamplingPercentage = 100;
			}
		}

		// Every item is forwarded whether or not it matched, so this processor never drops
		// telemetry itself.
		_next.Process(telemetry);
	}

	private bool IsExcludedSeverityLevel(ITelemetry telemetry)
	{
		if (_excludedMinSeverityLevel.HasValue)
		{
			if (telemetry is TraceTelemetry traceTelemetry)
			{
				// With a minimum of Warning, Error and Critical traces match but Information does
				// not; non-trace items never match here.
				return traceTelemetry.SeverityLevel >= _excludedMinSeverityLevel.Value;
			}
		}
		return false;
	}

	private bool IsExcludedCategory(ITelemetry telemetry)
	{
		if (_excludedCategories?.Any() == true)
		{
			if (telemetry is ISupportProperties supportProperties)
			{
				// Items lacking a non-blank CategoryName property cannot match any category.
				if (supportProperties.Properties.TryGetValue("CategoryName", out string categoryName) && !string.IsNullOrWhiteSpace(categoryName))
				{
					// Prefix match ignoring case, so an entry "Oblatix" keeps categories such as
					// "Oblatix.ManicTime.Server".
					return _excludedCategories.Any(c => categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));
				}
			}
		}
		return false;
	}
}
