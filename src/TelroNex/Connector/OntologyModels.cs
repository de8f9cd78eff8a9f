/*
 * Plain data holders for forecasting: a request carries time-stamped, scoped observations with a
 * horizon and sample threshold, and a result pairs the forecast with backtest error figures,
 * baselines and text notes.
 */
using System;
using System.Collections.Generic;

namespace TelroNex.Connector
{
    internal sealed class OntologyTimeObservation
    {
        public DateTime ObservedUtc;
        public decimal Value;
        public string EntityScope;
        public string EvidenceId;
        /// <summary>
        /// Each observation counts as authoritative unless the caller sets this to false.
        /// </summary>
        public bool Authoritative = true;
    }

    internal sealed class OntologyForecastRequest
    {
        public string CompanyId;
        public string MetricCode;
        public string EntityScope;
        public string Purpose;
        public DateTime AsOfUtc;
        public int HorizonDays;
        /// <summary>
        /// Defaults to 6 when the caller leaves it unset.
        /// </summary>
        public int MinimumSampleSize = 6;
        /// <summary>
        /// Starts as an empty list, so observations can be added without a null check.
        /// </summary>
        public IList<OntologyTimeObservation> Observations = new List<OntologyTimeObservation>();
    }

    internal sealed class OntologyForecastResult
    {
        public OntologyForecastRecord Forecast;
        public string Method;
        /// <summary>
        /// Nullable, so these can stay empty when no backtest value is assigned.
        /// </summary>
        public decimal? Mae;
        public decimal? Bias;
        public int BacktestSampleSize;
        public IList<OntologyBaselineRecord> Baselines = new List<OntologyBaselineRecord>();
        public IList<string> Assumptions = new List<string>();
        public IList<string> MissingInputs = new List<string>();
    }
}
