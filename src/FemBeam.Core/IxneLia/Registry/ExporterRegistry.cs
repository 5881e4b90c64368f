/*
 * Keeps exporters in the order they were registered and finds one by target name, ignoring case.
 * When targets repeat, the first registered exporter wins, and a blank or null target returns null
 * without a search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxneLia.Common;

namespace IxneLia.Registry
{
    public sealed class ExporterRegistry
    {
        private readonly List<IExporter> _exporters = new List<IExporter>();

        public void Register(IExporter exporter)
        {
            if (exporter == null) throw new ArgumentNullException(nameof(exporter));
            _exporters.Add(exporter);
        }

        public IExporter GetByTarget(string target)
        {
            if (string.IsNullOrWhiteSpace(target)) return null;
            return _exporters.FirstOrDefault(e => string.Equals(e.Target, target, StringComparison.OrdinalIgnoreCase));
        }

        public IReadOnlyList<IExporter> All => _exporters;
    }
}
