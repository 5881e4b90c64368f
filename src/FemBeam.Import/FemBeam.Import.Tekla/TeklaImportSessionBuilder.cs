/*
 * Coordinates an import session without any user interface: Pick methods ask the injected
 * ITeklaImportAdapter for objects, passing session.Beam as it stands at call time, and the append
 * variants store the results and copy their issues into session.Issues. Floor elements are mapped
 * with the session's rules as they are appended. Removal, remapping and rule replacement rebuild
 * session.Issues from the remaining objects, and BuildPreview assembles a preview from the
 * session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FemBeam.Import.Abstractions;
using FemBeam.Import.Models;
using FemBeam.Import.Services;

namespace FemBeam.Import.Tekla
{
    /// <summary>
    /// Tekla import flow GUI-független koordinálása.
    /// A valódi Tekla integrációs adapter ezen keresztül tud felhasználói választást indítani.
    /// </summary>
    public sealed class TeklaImportSessionBuilder
    {
        /// <summary>
        /// Receives all picking, connection checks and profile updates; never null after
        /// construction.
        /// </summary>
        private readonly ITeklaImportAdapter _adapter;
        private readonly SlabMappingService _slabMappingService;

        public TeklaImportSessionBuilder()
            : this(new UnavailableTeklaImportAdapter())
        {
        }

        public TeklaImportSessionBuilder(ITeklaImportAdapter adapter)
        {
            if (adapter == null)
            {
                throw new ArgumentNullException(nameof(adapter));
            }

            _adapter = adapter;
            _slabMappingService = new SlabMappingService();
        }

        public ITeklaImportAdapter Adapter
        {
            get { return _adapter; }
        }

        /// <summary>
        /// Without default rules the session has none, so every floor element mapped later comes
        /// out Unresolved.
        /// </summary>
        public TeklaImportSession CreateEmptySession(bool includeDefaultSlabRules)
        {
            var session = new TeklaImportSession();

            if (includeDefaultSlabRules)
            {
                session.SlabMappingRules.AddRange(TeklaImportDefaults.CreateDefaultSlabRules());
            }

            return session;
        }

        public ImportedBeamDto PickMainBeam()
        {
            return _adapter.PickMainBeam();
        }

        public void PickAndSetMainBeam(TeklaImportSession session)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            // The beam replaces any previous one, even with null. session.Issues is appended to,
            // not reset, so entries from an earlier beam remain until RebuildSessionIssues runs.
            var beam = _adapter.PickMainBeam();
            session.Beam = beam;

            CopyIssues(beam == null ? null : beam.Issues, session.Issues);
        }

        /// <summary>
        /// Returns the picked supports without nulls, or an empty list, and does not store them in
        /// the session.
        /// </summary>
        public List<ImportedSupportDto> PickSupports(TeklaImportSession session)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            var supports = _adapter.PickSupports(session.Beam);
            return ToList(supports);
        }

        public void PickAndAppendSupports(TeklaImportSession session)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            var supports = _adapter.PickSupports(session.Beam);
            AppendSupports(session, supports);
        }

        public ImportedSupportDto PickPointSupport(TeklaImportSession session)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            return _adapter.PickPointSupport(session.Beam);
        }

        public void PickAndAppendPointSupport(TeklaImportSession session)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            var support = _adapter.PickPointSupport(session.Beam);
            if (support == null)
            {
                return;
            }

            session.Supports.Add(support);
            CopyIssues(support.Issues, session.Issues);
        }

        public List<ImportedFloorElementDto> PickFloorElements(TeklaImportSession session)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            var floors = _adapter.PickFloorElements(session.Beam);
            return ToList(floors);
        }

        public void PickAndAppendFloorElements(TeklaImportSession session)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            var floors = _adapter.PickFloorElements(session.Beam);
            // Mapping always runs here, using the session's rules as they are at this moment.
            AppendFloorElements(session, floors, true);
        }

        /// <summary>
        /// Adds each non-null support in order and copies its issues; a null sequence does nothing.
        /// Duplicates are not detected, so the same support appended twice is stored, with its
        /// issues, twice.
        /// </summary>
        public void AppendSupports(TeklaImportSession session, IEnumerable<ImportedSupportDto> supports)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            if (supports == null)
            {
                return;
            }

            foreach (var support in supports)
            {
                if (support == null)
                {
                    continue;
                }

                session.Supports.Add(support);
                CopyIssues(support.Issues, session.Issues);
            }
        }

        public void AppendFloorElements(TeklaImportSession session, IEnumerable<ImportedFloorElementDto> floorElements, bool applyMapping)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            if (floorElements == null)
            {
                return;
            }

            foreach (var floorElement in floorElements)
            {
                if (floorElement == null)
                {
                    continue;
                }

                // Mapping runs before the issue copy so the new MappingResult's warnings reach the
                // session; with applyMapping false, an existing MappingResult is kept and its
                // issues copied as they are.
                if (applyMapping)
                {
                    ApplyMapping(floorElement, session.SlabMappingRules);
                }

                session.FloorElements.Add(floorElement);
                CopyIssues(floorElement.Issues, session.Issues);

                if (floorElement.MappingResult != null)
                {
                    CopyIssues(floorElement.MappingResult.Issues, session.Issues);
                }
            }
        }

        public void ApplyMappingToAllFloorElements(TeklaImportSession session)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            // Each element gets a new MappingResult, so issues from the old results would stay in
            // session.Issues; the rebuild below gathers them afresh.
            for (int i = 0; i < session.FloorElements.Count; i++)
            {
                ImportedFloorElementDto floorElement = session.FloorElements[i];
                if (floorElement == null)
                {
                    continue;
                }

                ApplyMapping(floorElement, session.SlabMappingRules);
            }

            RebuildSessionIssues(session);
        }

        /// <summary>
        /// Builds a preview sharing the session's non-null support and floor objects and a copy of
        /// its issue list, then adds an Error when no beam is set. Unlike ImportValidationService,
        /// it adds no warnings for missing supports or unresolved floors.
        /// </summary>
        public TeklaImportPreview BuildPreview(TeklaImportSession session)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            var preview = new TeklaImportPreview();
            preview.Beam = session.Beam;

            for (int i = 0; i < session.Supports.Count; i++)
            {
                if (session.Supports[i] != null)
                {
                    preview.Supports.Add(session.Supports[i]);
                }
            }

            for (int i = 0; i < session.FloorElements.Count; i++)
            {
                if (session.FloorElements[i] != null)
                {
                    preview.FloorElements.Add(session.FloorElements[i]);
                }
            }

            // Session issues come first; NO_BEAM is appended after them and is not written back to
            // the session.
            CopyIssues(session.Issues, preview.Issues);

            if (preview.Beam == null)
            {
                preview.Issues.Add(new ImportIssue
                {
                    Severity = ImportIssueSeverity.Error,
                    Code = "NO_BEAM",
                    Message = "No beam has been selected for import."
                });
            }

            return preview;
        }

        public void ResetSessionData(TeklaImportSession session, bool keepRules)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            // Rules are copied out before ClearAll and the list is then cleared explicitly, so
            // afterwards the session holds exactly the previous rules with keepRules and none
            // without it, whatever ClearAll does to them.
            var existingRules = keepRules
                ? session.SlabMappingRules.ToList()
                : new List<SlabMappingRule>();

            session.ClearAll();
            session.SlabMappingRules.Clear();

            if (keepRules)
            {
                session.SlabMappingRules.AddRange(existingRules);
            }
        }

        public void RemoveDisabledSupports(TeklaImportSession session)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            // Removes nulls, disabled supports and those whose final kind is Ignored;
            // SuggestedSupportKind plays no part.
            session.Supports.RemoveAll(delegate (ImportedSupportDto x)
            {
                return x == null || !x.IsEnabled || x.FinalSupportKind == SupportKind.Ignored;
            });

            RebuildSessionIssues(session);
        }

        public void RemoveUnresolvedFloorElements(TeklaImportSession session)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            // Drops nulls and elements whose mapping is missing or Unresolved, the same test
            // ImportValidationService uses.
            session.FloorElements.RemoveAll(delegate (ImportedFloorElementDto x)
            {
                return x == null || x.MappingResult == null || !x.MappingResult.IsResolved;
            });

            RebuildSessionIssues(session);
        }

        public void ReplaceSlabMappingRules(TeklaImportSession session, IEnumerable<SlabMappingRule> rules, bool remapExistingFloorElements)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            // Old rules are discarded even when rules is null, leaving the session with none; null
            // entries are skipped.
            session.SlabMappingRules.Clear();

            if (rules != null)
            {
                foreach (var rule in rules)
                {
                    if (rule != null)
                    {
                        session.SlabMappingRules.Add(rule);
                    }
                }
            }

            // Without remapping, floor elements keep results from the old rules. Both branches end
            // with issues rebuilt, since ApplyMappingToAllFloorElements calls
            // RebuildSessionIssues.
            if (remapExistingFloorElements)
            {
                ApplyMappingToAllFloorElements(session);
            }
            else
            {
                RebuildSessionIssues(session);
            }
        }

        public bool TryConnect(out string errorMessage)
        {
            return _adapter.TryConnect(out errorMessage);
        }

        /// <summary>
        /// Discards the error message; each call makes a new connection attempt through the
        /// adapter.
        /// </summary>
        public bool HasConnectedTekla()
        {
            string ignored;
            return TryConnect(out ignored);
        }

        public bool TryUpdateBeamProfile(string sourceObjectId, string profileString, out string errorMessage)
        {
            return _adapter.TryUpdateBeamProfile(sourceObjectId, profileString, out errorMessage);
        }

        /// <summary>
        /// A null element is ignored, and null rules become an empty list, which gives an
        /// Unresolved result with a warning rather than an exception.
        /// </summary>
        public void ApplyMapping(ImportedFloorElementDto floorElement, IList<SlabMappingRule> rules)
        {
            if (floorElement == null)
            {
                return;
            }

            floorElement.MappingResult = _slabMappingService.MapFloorElement(floorElement, rules ?? new List<SlabMappingRule>());
        }

        /// <summary>
        /// Always returns a new list without nulls; a null source gives an empty list.
        /// </summary>
        private static List<T> ToList<T>(IEnumerable<T> source) where T : class
        {
            if (source == null)
            {
                return new List<T>();
            }

            return source.Where(delegate (T x) { return x != null; }).ToList();
        }

        /// <summary>
        /// Appends the same non-null ImportIssue objects, not copies; does nothing when either list
        /// is null.
        /// </summary>
        private static void CopyIssues(IEnumerable<ImportIssue> source, List<ImportIssue> target)
        {
            if (source == null || target == null)
            {
                return;
            }

            foreach (ImportIssue issue in source)
            {
                if (issue != null)
                {
                    target.Add(issue);
                }
            }
        }

        private static void RebuildSessionIssues(TeklaImportSession session)
        {
            if (session == null)
            {
                return;
            }

            // Only issues coded TEKLA_NOT_CONNECTED, ignoring case, survive; every other entry is
            // discarded and regathered from the beam, supports, floors and mapping results, so an
            // issue added directly to session.Issues under any other code is lost.
            List<ImportIssue> persistentSessionIssues = session.Issues
                .Where(delegate (ImportIssue x)
                {
                    return x != null &&
                           string.Equals(x.Code, "TEKLA_NOT_CONNECTED", StringComparison.OrdinalIgnoreCase);
                })
                .ToList();

            session.Issues.Clear();
            session.Issues.AddRange(persistentSessionIssues);

            // Rebuilt order: kept issues, beam issues, each support's issues, then for each floor
            // its own issues followed by its mapping issues.
            if (session.Beam != null)
            {
                CopyIssues(session.Beam.Issues, session.Issues);
            }

            for (int i = 0; i < session.Supports.Count; i++)
            {
                ImportedSupportDto support = session.Supports[i];
                if (support != null)
                {
                    CopyIssues(support.Issues, session.Issues);
                }
            }

            for (int i = 0; i < session.FloorElements.Count; i++)
            {
                ImportedFloorElementDto floor = session.FloorElements[i];
                if (floor != null)
                {
                    CopyIssues(floor.Issues, session.Issues);
                    if (floor.MappingResult != null)
                    {
                        CopyIssues(floor.MappingResult.Issues, session.Issues);
                    }
                }
            }
        }
    }
}
