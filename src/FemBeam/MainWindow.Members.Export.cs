using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FemBeam.CoreModel;
using IxneLia.Common;

namespace FemBeam
{
    /// <summary>
    /// MainWindow: the loads, load-case types and materials of the FEM-Design / ETABS export model
    /// (BuildExportModel). Beam loads are downward positive in FemBeam; the export's Z axis points up.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>Point loads of the snapshot (Beam, X along the span, PkN) on the bar that holds them.</summary>
        private void AddPointLoads(object dto, ExportModel model, double[] spanStartX, List<double> xs)
        {
            IEnumerable list = GetProp(dto, "PointLoads") as IEnumerable;
            if (list == null || model == null)
                return;

            double totalL = spanStartX[spanStartX.Length - 1];
            foreach (object p in list)
            {
                if (p == null) continue;

                int span = (int)Math.Round(GetDouble(p, "Beam", "Span", "SpanIndex") ?? 0.0);
                if (span < 1 || span > spanStartX.Length - 1) continue;

                double xAbs = Clamp(spanStartX[span - 1] + (GetDouble(p, "X", "X_m", "XStart") ?? 0.0), 0.0, totalL);
                double pkN = GetDouble(p, "PkN", "P_kN", "P", "Value") ?? 0.0;
                if (Math.Abs(pkN) < 1e-12) continue;

                int bar = FindExportBarIndex(xs, xAbs);
                if (bar < 0 || bar >= model.Bars.Count) continue;

                model.Loads.Add(new ExportLoad
                {
                    LoadCaseName = ExportCaseName(p, span),
                    BarId = model.Bars[bar].Id,
                    Type = ExportLoadType.PointForce,
                    X0 = xAbs - xs[bar],
                    X1 = xAbs - xs[bar],
                    Fz = -pkN
                });
            }
        }

        /// <summary>Distributed loads of the snapshot (Beam, XStart..XEnd, QStart..QEnd), split at the bar ends.</summary>
        private void AddDistLoads(object dto, ExportModel model, double[] spanStartX, List<double> xs)
        {
            IEnumerable list = GetProp(dto, "DistLoads") as IEnumerable;
            if (list == null || model == null)
                return;

            foreach (object d in list)
            {
                if (d == null) continue;

                int span = (int)Math.Round(GetDouble(d, "Beam", "Span", "SpanIndex") ?? 0.0);
                if (span < 1 || span > spanStartX.Length - 1) continue;

                double x0 = spanStartX[span - 1] + (GetDouble(d, "XStart", "XStart_m", "X0") ?? 0.0);
                double x1 = spanStartX[span - 1] + (GetDouble(d, "XEnd", "XEnd_m", "X1") ?? 0.0);
                double q0 = GetDouble(d, "QStart", "Q0", "QStart_kNpm") ?? 0.0;
                double q1 = GetDouble(d, "QEnd", "Q1", "QEnd_kNpm") ?? q0;

                AddExportLineLoad(model, xs, ExportCaseName(d, span), x0, x1, q0, q1);
            }
        }

        /// <summary>Span UDLs of the snapshot; a whole-beam row loads every span with that span's case.</summary>
        private void AddSimpleUdls(object dto, ExportModel model, double[] spanStartX, List<double> xs)
        {
            IEnumerable list = GetProp(dto, "SimpleUdls") as IEnumerable;
            if (list == null || model == null)
                return;

            int spanCount = spanStartX.Length - 1;
            foreach (object u in list)
            {
                if (u == null) continue;

                double q = GetDouble(u, "QkNpm", "Q_kNpm", "q") ?? 0.0;
                if (Math.Abs(q) < 1e-12) continue;

                int beam = (int)Math.Round(GetDouble(u, "Beam", "Span", "SpanIndex") ?? 0.0);
                bool whole = (GetBool(u, "WholeBeam") ?? false) || beam == 0;

                if (whole)
                {
                    string pattern = PatternOf(GetString(u, "CaseKey") ?? GetString(u, "Type") ?? "G");
                    if (string.IsNullOrWhiteSpace(pattern)) pattern = "G";
                    for (int sp = 1; sp <= spanCount; sp++)
                        AddExportLineLoad(model, xs, LoadCase.BuildLegacyKey(pattern, sp), spanStartX[sp - 1], spanStartX[sp], q, q);
                }
                else if (beam >= 1 && beam <= spanCount)
                {
                    AddExportLineLoad(model, xs, ExportCaseName(u, beam), spanStartX[beam - 1], spanStartX[beam], q, q);
                }
            }
        }

        /// <summary>Linear line load from x0 to x1 (global x), cut into one load a bar it covers.</summary>
        private static void AddExportLineLoad(ExportModel model, List<double> xs, string caseName, double x0, double x1, double q0, double q1)
        {
            if (x1 < x0)
            {
                double tx = x0; x0 = x1; x1 = tx;
                double tq = q0; q0 = q1; q1 = tq;
            }
            if (x1 - x0 <= 1e-9)
                return;

            double QAt(double x) => q0 + (q1 - q0) * (x - x0) / (x1 - x0);

            for (int b = 0; b < model.Bars.Count && b + 1 < xs.Count; b++)
            {
                double a = Math.Max(x0, xs[b]);
                double c = Math.Min(x1, xs[b + 1]);
                if (c - a <= 1e-9) continue;

                double qa = QAt(a), qc = QAt(c);
                if (Math.Abs(qa) < 1e-12 && Math.Abs(qc) < 1e-12) continue;

                model.Loads.Add(new ExportLoad
                {
                    LoadCaseName = caseName,
                    BarId = model.Bars[b].Id,
                    Type = Math.Abs(qa - qc) <= 1e-9 ? ExportLoadType.UniformForce : ExportLoadType.LinearForce,
                    X0 = a - xs[b],
                    X1 = c - xs[b],
                    Qz0 = -qa,
                    Qz1 = -qc
                });
            }
        }

        /// <summary>Bar i runs from xs[i] to xs[i+1]; the bar that holds x (the last one at the beam end).</summary>
        private static int FindExportBarIndex(List<double> xs, double x)
        {
            if (xs == null || xs.Count < 2)
                return -1;

            for (int i = 0; i + 1 < xs.Count; i++)
            {
                if (x < xs[i + 1] - 1e-9)
                    return i;
            }
            return xs.Count - 2;
        }

        /// <summary>The load's case key; without one, the span case of its type (G1, Q2 …).</summary>
        private static string ExportCaseName(object load, int span)
        {
            string key = GetString(load, "CaseKey", "LoadCase", "LoadCaseKey");
            if (!string.IsNullOrWhiteSpace(key))
                return key.Trim();

            string type = GetString(load, "Type");
            return LoadCase.BuildLegacyKey(string.IsNullOrWhiteSpace(type) ? "G" : type.Trim(), Math.Max(1, span));
        }

        /// <summary>Export case type from a FemBeam load type: permanent (G) is Dead, everything else Live.</summary>
        private static ExportLoadCaseType MapCaseTypeFromString(string typeText)
        {
            string t = (typeText ?? string.Empty).Trim();
            if (t.Length == 0)
                return ExportLoadCaseType.Dead;

            if (Enum.TryParse(t, true, out LoadType lt))
                return lt == LoadType.G ? ExportLoadCaseType.Dead : ExportLoadCaseType.Live;

            return t.StartsWith("G", StringComparison.OrdinalIgnoreCase)
                || t.IndexOf("dead", StringComparison.OrdinalIgnoreCase) >= 0
                || t.IndexOf("perm", StringComparison.OrdinalIgnoreCase) >= 0
                ? ExportLoadCaseType.Dead
                : ExportLoadCaseType.Live;
        }

        /// <summary>Export combination type from the combination's limit state (else inferred from its name).</summary>
        private static ExportCombinationType ResolveCombTypeFromSnapshot(object combination, string name)
        {
            CombinationLimitState state = CombinationLimitState.Unknown;

            object raw = GetProp(combination, "LimitState", "LimitStateKind");
            if (raw is CombinationLimitState cls)
                state = cls;
            else if (raw != null)
                Enum.TryParse(raw.ToString(), true, out state);

            if (state == CombinationLimitState.Unknown)
                state = new LoadCombination { Name = name ?? string.Empty }.InferLimitStateFromName();

            switch (state)
            {
                case CombinationLimitState.ULS: return ExportCombinationType.Uls;
                case CombinationLimitState.ALS: return ExportCombinationType.Als;
                case CombinationLimitState.SLS_Characteristic: return ExportCombinationType.SlsCharacteristic;
                case CombinationLimitState.SLS_Frequent: return ExportCombinationType.SlsFrequent;
                case CombinationLimitState.SLS_QuasiPermanent: return ExportCombinationType.SlsQuasiPermanent;
                default: return ExportCombinationType.None;
            }
        }

        /// <summary>Material name of a bar: its material, else the project's selected material name.</summary>
        private static string ResolveExportMaterialName(SteelMaterial material, string fallbackName)
        {
            if (material != null && !string.IsNullOrWhiteSpace(material.Name))
                return material.Name.Trim();
            return fallbackName;
        }

        /// <summary>Material kind text of a bar (Steel, Concrete, Timber, Generic); null without a material.</summary>
        private static string ResolveExportMaterialKind(SteelMaterial material)
        {
            return material != null ? material.Kind.ToString() : null;
        }
    }
}
