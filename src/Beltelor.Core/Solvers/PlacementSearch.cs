/*
 * Data holders for a placement search: settings configure it, progress snapshots are reported
 * while it runs, and a report summarises the finished run. Each candidate is rated by a
 * PlacementScore holding a score, a feasibility flag and fraction, and text info. The settings and
 * report carry both grid and generation-based stages, with separate durations for each.
 */
using System;
using System.Collections.Generic;

namespace Beltelor.Core.Solvers
{
    // ---------------------------------------------------------------------
    // Per-candidate scoring result.
    // ---------------------------------------------------------------------
    public class PlacementScore
    {
        public double Score { get; set; }
        public bool Feasible { get; set; }
        public double FeasibleFraction { get; set; }
        public string Info { get; set; }
    }

    // ---------------------------------------------------------------------
    // Configuration knobs for the placement search.
    // ---------------------------------------------------------------------
    public class PlacementSearchSettings
    {
        /// <summary>
        /// Defaults: 12 candidates per generation, at most 40 generations and a fixed random seed
        /// of 42.
        /// </summary>
        public int Population { get; set; } = 12;
        public int MaxGenerations { get; set; } = 40;
        public double SigmaStopFraction { get; set; } = 0.001;
        public int Seed { get; set; } = 42;
        /// <summary>
        /// -1 is the default parallelism setting.
        /// </summary>
        public int MaxDegreeOfParallelism { get; set; } = -1;

        // Search bounds per position variable.
        public double[] LowerBounds { get; set; }
        public double[] UpperBounds { get; set; }

        // Number of grid divisions per axis.
        public int[] GridDivisions { get; set; }
    }

    // ---------------------------------------------------------------------
    // Progress info reported during a placement search.
    // ---------------------------------------------------------------------
    public class PlacementProgress
    {
        public string Stage { get; set; }
        public int Generation { get; set; }
        public int TotalEvaluations { get; set; }
        public double[] BestX { get; set; }
        public PlacementScore BestScore { get; set; }
    }

    // ---------------------------------------------------------------------
    // Aggregated results of a placement search run.
    // ---------------------------------------------------------------------
    public class PlacementSearchReport
    {
        public double[] BestX { get; set; }
        public PlacementScore BestScore { get; set; }
        public int TotalEvaluations { get; set; }
        public int Generations { get; set; }
        public TimeSpan GridDuration { get; set; }
        public TimeSpan CmaDuration { get; set; }
        public bool Cancelled { get; set; }
        /// <summary>
        /// Read-only property initialised to an empty list, so it is never null and is filled in
        /// place.
        /// </summary>
        public List<double> GenerationBestHistory { get; } = new List<double>();
    }
}
