/*
 * Produces millimetre cross-section outlines for a steel profile preview by trying sources in a
 * fixed priority: custom user parameters, an exact contour from a JSON section library, shapes
 * rebuilt from library dimensions or shell plates, and finally a legacy StruXML file next to the
 * executable. The provider resolves the library definition once in its constructor, using a
 * process-wide cache of loaded repositories keyed by full path. It then computes contours lazily
 * on the first contour request and caches that outcome, including failure, for later calls. The
 * static builder turns dimensions into line and arc edges centred on the origin, with hollow parts
 * marked as hole contours.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;
using ZennoDor.SectionLibrary;

namespace FemBeam.Views
{
    /// <summary>
    /// ZennoDor-first section preview provider.
    ///
    /// Profilnr is used as a fallback lookup key when the section cannot be
    /// resolved by id or name.
    /// </summary>
    internal sealed class ZennoDorSectionGeometryProvider : ISectionGeometryProvider
    {
        /// <summary>
        /// Guards RepositoryByPath, which every provider instance shares across threads; loading
        /// happens inside the lock, so a path that loads successfully is loaded only once per
        /// process.
        /// </summary>
        private static readonly object CacheLock = new object();

        /// <summary>
        /// Keys are full paths compared case-insensitively, so two spellings of one file that
        /// differ only in letter case share a repository. Entries are never removed, so a changed
        /// file is not reloaded while the process runs.
        /// </summary>
        private static readonly Dictionary<string, SectionLibraryRepository> RepositoryByPath =
            new Dictionary<string, SectionLibraryRepository>(StringComparer.OrdinalIgnoreCase);

        private readonly string _path;
        private readonly FemBeam.BeamGeometry.SteelProfile _profile;
        /// <summary>
        /// Null when the legacy file was absent at construction; TryLegacyStruxml then returns null
        /// straight away.
        /// </summary>
        private readonly ZallarexSectionsGeometryProvider _legacyStruxml;
        /// <summary>
        /// Resolved once in the constructor; null when the profile is null or the library has no
        /// match for it by name, id or profile number.
        /// </summary>
        private readonly SectionDefinition _definition;
        /// <summary>
        /// Together with _attempted, memoizes the first TryGetContoursMm result; after that first
        /// call, the arguments of later calls are ignored.
        /// </summary>
        private List<SectionContourMm> _cachedContours;
        private bool _attempted;

        /// <summary>
        /// Written only by TryGetContoursMm: cleared on the first attempt, then filled when no
        /// source yields geometry or an exception is caught.
        /// </summary>
        public string LastError { get; private set; }
        /// <summary>
        /// Names the step that produced the contours, or reports that geometry is unavailable or
        /// failed; stays null until the first contour request.
        /// </summary>
        public string GeometrySource { get; private set; }

        public SectionDefinition Definition
        {
            get { return _definition; }
        }

        /// <summary>
        /// The library lookup runs eagerly here, so an empty path throws ArgumentException, and any
        /// failure inside SectionLibraryRepository.Load propagates out of the constructor instead
        /// of reaching LastError.
        /// </summary>
        public ZennoDorSectionGeometryProvider(string path, FemBeam.BeamGeometry.SteelProfile profile)
        {
            _path = path;
            _profile = profile;
            SectionLibraryRepository repository = GetRepository(path);
            _definition = ResolveDefinition(repository, profile);

            // The legacy file is found relative to the application base directory, not relative to
            // the library path, and its existence is checked only at construction.
            string legacyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExportFiles", "FDLibrary", "loesections.struxml");
            if (File.Exists(legacyPath))
            {
                _legacyStruxml = new ZallarexSectionsGeometryProvider(legacyPath);
            }
        }

        /// <summary>
        /// Returns only the first contour; for the hollow shapes made by the fallback builder this
        /// is the outer boundary, so holes and extra plates are dropped.
        /// </summary>
        public SectionContourMm TryGetContourMm(string fdNameType, string fdNameSize)
        {
            List<SectionContourMm> contours = TryGetContoursMm(fdNameType, fdNameSize);
            return contours != null && contours.Count > 0 ? contours[0] : null;
        }

        /// <summary>
        /// Both arguments are used only by the legacy StruXML step, as its first lookup candidate;
        /// the earlier steps rely on the profile and definition captured at construction.
        /// </summary>
        public List<SectionContourMm> TryGetContoursMm(string fdNameType, string fdNameSize)
        {
            // The flag is set before any work is done, so a failed or thrown attempt is also
            // final, and later calls return the cached value without retrying.
            if (_attempted)
            {
                return _cachedContours;
            }

            _attempted = true;
            LastError = null;

            try
            {
                string fallbackSource;

                // 1) Original user-defined parameters win over any library contour.
                if (IsCustomProfile(_profile))
                {
                    // Passing a null definition limits the builder to user parameters, so a custom
                    // profile never borrows library dimensions here; if this yields nothing, the
                    // exact library contour in step 2 still gets its chance.
                    _cachedContours = SectionEditorFallbackGeometryBuilder.TryBuild(null, _profile, out fallbackSource);
                    if (_cachedContours != null && _cachedContours.Count > 0)
                    {
                        GeometrySource = fallbackSource;
                        return _cachedContours;
                    }
                }

                // 2) Exact library contour.
                if (_definition != null && _definition.Contours != null && _definition.Contours.Count > 0)
                {
                    // ConvertCompactContours returns null when no edge row is recognised, which
                    // lets control fall through to step 3.
                    _cachedContours = ConvertCompactContours(_definition.Contours);
                    if (_cachedContours != null && _cachedContours.Count > 0)
                    {
                        GeometrySource = "ZennoDor exact contour";
                        return _cachedContours;
                    }
                }

                // 3) Library dimensions + topology fallback.
                _cachedContours = SectionEditorFallbackGeometryBuilder.TryBuild(_definition, _profile, out fallbackSource);
                if (_cachedContours != null && _cachedContours.Count > 0)
                {
                    GeometrySource = fallbackSource;
                    return _cachedContours;
                }

                // 4) Last resort: old generated FEM-Design StruXML. Not the primary path.
                _cachedContours = TryLegacyStruxml(fdNameType, fdNameSize);
                if (_cachedContours != null && _cachedContours.Count > 0)
                {
                    GeometrySource = "FEM-Design StruXML fallback";
                    return _cachedContours;
                }

                // Reached when every step returned null; the cached value stays null, so later
                // calls also return null.
                LastError = BuildMissingGeometryMessage();
                GeometrySource = "Geometry unavailable";
                return null;
            }
            catch (Exception ex)
            {
                // Exceptions from conversion, building or the legacy lookup become a message
                // instead of propagating; since _attempted is already set, later calls return
                // _cachedContours without retrying.
                LastError = "Section preview failed: " + ex.Message;
                GeometrySource = "Geometry error";
                return null;
            }
        }

        private static SectionLibraryRepository GetRepository(string path)
        {
            // Rejects null, empty or whitespace paths with a message naming the expected JSON
            // file, before Path.GetFullPath runs.
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("ZennoDorSections.json path is empty.", "path");
            }

            // The path is normalised before the cache lookup, so relative and absolute spellings
            // of the same file share one entry.
            string fullPath = Path.GetFullPath(path);
            lock (CacheLock)
            {
                SectionLibraryRepository repository;
                if (RepositoryByPath.TryGetValue(fullPath, out repository))
                {
                    return repository;
                }

                // Load runs under the lock, so concurrent constructors for one path wait instead
                // of loading twice; if Load throws, nothing is cached and the next constructor
                // tries again.
                repository = SectionLibraryRepository.Load(fullPath);
                RepositoryByPath[fullPath] = repository;
                return repository;
            }
        }

        private static SectionDefinition ResolveDefinition(SectionLibraryRepository repository, FemBeam.BeamGeometry.SteelProfile profile)
        {
            if (repository == null || profile == null)
            {
                return null;
            }

            SectionDefinition definition;
            // Example: Series "HEA" and Dim "200" give compact key "HEA200" and spaced key "HEA
            // 200"; with Dim missing, both keys reduce to "HEA" after trimming.
            string compactProfile = ((profile.Series ?? string.Empty) + (profile.Dim ?? string.Empty)).Trim();
            string spacedProfile = ((profile.Series ?? string.Empty) + " " + (profile.Dim ?? string.Empty)).Trim();

            // The candidates are passed in this order: library id, full profile text, compact key,
            // spaced key, then the bare dimension. A match from any of them returns immediately.
            if (repository.TryResolve(out definition,
                profile.LibrarySectionId,
                profile.Profile,
                compactProfile,
                spacedProfile,
                profile.Dim))
            {
                return definition;
            }

            // Zero means no profile number. A negative Profilnr, which IsCustomProfile treats as a
            // custom marker, is still searched here. The first section with an equal ProfileNumber
            // wins, so later duplicates are never reached.
            if (profile.Profilnr != 0)
            {
                for (int i = 0; i < repository.Document.Sections.Count; i++)
                {
                    SectionDefinition item = repository.Document.Sections[i];
                    if (item != null && item.ProfileNumber.HasValue && item.ProfileNumber.Value == profile.Profilnr)
                    {
                        return item;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Each edge row is a JSON array whose first element names the edge kind, matched
        /// case-insensitively. "L" rows carry x0, y0, x1 and y1; "A" rows carry centre x, centre y,
        /// radius, start angle and sweep. Unknown kinds, short rows, null contours and contours
        /// with no usable edges are skipped without error.
        /// </summary>
        private static List<SectionContourMm> ConvertCompactContours(List<CompactContour> source)
        {
            List<SectionContourMm> list = new List<SectionContourMm>();
            for (int i = 0; i < source.Count; i++)
            {
                CompactContour compact = source[i];
                if (compact == null || compact.Edges == null)
                {
                    continue;
                }

                SectionContourMm contour = new SectionContourMm { IsHole = compact.Hole };
                for (int e = 0; e < compact.Edges.Count; e++)
                {
                    JArray row = compact.Edges[e];
                    if (row == null || row.Count == 0)
                    {
                        continue;
                    }

                    string kind = Convert.ToString(row[0], CultureInfo.InvariantCulture);
                    if (string.Equals(kind, "L", StringComparison.OrdinalIgnoreCase) && row.Count >= 5)
                    {
                        contour.Edges.Add(new SectionEdgeMm
                        {
                            Type = SectionEdgeType.Line,
                            X0 = ReadDouble(row[1]),
                            Y0 = ReadDouble(row[2]),
                            X1 = ReadDouble(row[3]),
                            Y1 = ReadDouble(row[4])
                        });
                    }
                    else if (string.Equals(kind, "A", StringComparison.OrdinalIgnoreCase) && row.Count >= 6)
                    {
                        // The sweep is signed: start 0 with sweep -1.5708 gives end angle -1.5708
                        // and a clockwise arc. The radius is made non-negative with Math.Abs, and
                        // the local axes are set to the identity, so the arc lies in unrotated
                        // section coordinates.
                        double start = ReadDouble(row[4]);
                        double sweep = ReadDouble(row[5]);
                        contour.Edges.Add(new SectionEdgeMm
                        {
                            Type = SectionEdgeType.Arc,
                            Cx = ReadDouble(row[1]),
                            Cy = ReadDouble(row[2]),
                            RadiusMm = Math.Abs(ReadDouble(row[3])),
                            StartAngleRad = start,
                            EndAngleRad = start + sweep,
                            SweepClockwise = sweep < 0.0,
                            AxX = 1.0,
                            AxY = 0.0,
                            AyX = 0.0,
                            AyY = 1.0
                        });
                    }
                }

                if (contour.Edges.Count > 0)
                {
                    list.Add(contour);
                }
            }

            // Null rather than an empty list tells the caller to move on to the next geometry
            // source.
            return list.Count > 0 ? list : null;
        }

        /// <summary>
        /// Builds an ordered, de-duplicated list of family and size pairs and returns contours for
        /// the first pair the legacy file can draw.
        /// </summary>
        private List<SectionContourMm> TryLegacyStruxml(string fallbackSeries, string fallbackSize)
        {
            if (_legacyStruxml == null)
            {
                return null;
            }

            List<Tuple<string, string>> candidates = new List<Tuple<string, string>>();
            // Caller-supplied names are tried first, then the profile's own series and dimension,
            // then the library's source family and family, each paired with its size.
            AddCandidate(candidates, fallbackSeries, fallbackSize);

            if (_profile != null)
            {
                AddCandidate(candidates, _profile.Series, _profile.Dim);
            }

            if (_definition != null)
            {
                AddCandidate(candidates, _definition.SourceFamily, _definition.Size);
                AddCandidate(candidates, _definition.Family, _definition.Size);

                // The mapping is split on commas and its second and third fields become family and
                // size; for example "x,IPE,200" yields ("IPE", "200"), while a value with fewer
                // than three fields adds nothing.
                string mapping = _definition.Mapping != null ? _definition.Mapping.FemDesign : null;
                if (!string.IsNullOrWhiteSpace(mapping))
                {
                    string[] pieces = mapping.Split(',');
                    if (pieces.Length >= 3)
                    {
                        AddCandidate(candidates, pieces[1], pieces[2]);
                    }
                }
            }

            for (int i = 0; i < candidates.Count; i++)
            {
                List<SectionContourMm> contours = _legacyStruxml.TryGetContoursMm(candidates[i].Item1, candidates[i].Item2);
                if (contours != null && contours.Count > 0)
                {
                    return contours;
                }
            }

            return null;
        }

        /// <summary>
        /// Trims both parts and drops a pair when either part is empty. Duplicates are found
        /// case-insensitively, so (" ipe ", "200") is skipped when ("IPE", "200") is already
        /// listed, which keeps the first occurrence's priority.
        /// </summary>
        private static void AddCandidate(List<Tuple<string, string>> candidates, string family, string size)
        {
            family = (family ?? string.Empty).Trim();
            size = (size ?? string.Empty).Trim();
            if (family.Length == 0 || size.Length == 0)
            {
                return;
            }

            for (int i = 0; i < candidates.Count; i++)
            {
                if (string.Equals(candidates[i].Item1, family, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(candidates[i].Item2, size, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            candidates.Add(Tuple.Create(family, size));
        }

        /// <summary>
        /// Decides whether the user's own shape parameters should override library geometry; step 1
        /// of TryGetContoursMm runs only when this returns true.
        /// </summary>
        private static bool IsCustomProfile(FemBeam.BeamGeometry.SteelProfile profile)
        {
            if (profile == null)
            {
                return false;
            }

            string series = (profile.Series ?? string.Empty).Trim();
            // A non-blank Opp_Type, or one of the series HATT, HSQ, Oppsveist or Welded, marks the
            // profile as custom whatever its other flags say.
            bool hasSeriesCustom = !string.IsNullOrWhiteSpace(profile.Opp_Type)
                || string.Equals(series, "HATT", StringComparison.OrdinalIgnoreCase)
                || string.Equals(series, "HSQ", StringComparison.OrdinalIgnoreCase)
                || string.Equals(series, "Oppsveist", StringComparison.OrdinalIgnoreCase)
                || string.Equals(series, "Welded", StringComparison.OrdinalIgnoreCase);
            bool hasLibrarySection = !string.IsNullOrWhiteSpace(profile.LibrarySectionId);

            // Property overrides or a library section without a custom series/type
            // are not treated as a shape override.
            if ((profile.HasActivePropertyOverrides || hasLibrarySection) && !hasSeriesCustom)
            {
                return false;
            }

            // Categorize by actual profile/series identity first. A negative Profilnr is only
            // a backup custom-section marker, not a guarantee.
            if (hasSeriesCustom)
            {
                return true;
            }

            // Example: series "HEA" with no Opp_Type, no library id, no active overrides and
            // Profilnr -3 reaches this line and counts as custom; the same profile with a
            // LibrarySectionId would have returned false above.
            return profile.Profilnr < 0;
        }

        private string BuildMissingGeometryMessage()
        {
            // The placeholder is used when the profile is missing or both Profile and Series are
            // null; an empty Profile string is kept as it is and not replaced.
            string name = _profile == null ? "(unnamed section)" : (_profile.Profile ?? _profile.Series ?? "(unnamed section)");
            // A null definition means the library lookup failed outright, which gets a different
            // message from a resolved definition that has nothing drawable.
            if (_definition == null)
            {
                return "The selected section could not be resolved in ZennoDorSections.json: " + name;
            }

            return "No exact contour, supported parametric dimensions, shell plates, or FEM-Design fallback geometry were found for " + name + ".";
        }

        /// <summary>
        /// Tokens are turned into invariant text and parsed with invariant culture, so JSON numbers
        /// and numeric strings both work. NumberStyles.Float does not allow group separators, so
        /// "1,5" fails to parse; null, unparsable or non-numeric values become 0.
        /// </summary>
        private static double ReadDouble(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return 0.0;
            }

            double value;
            if (double.TryParse(Convert.ToString(token, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }

            return 0.0;
        }
    }

    /// <summary>
    /// ZennoDor metadata/dimension-driven geometry fallback used by the Section Editor.
    /// Exact section contours are still preferred by ZennoDorSectionGeometryProvider.
    /// </summary>
    internal static class SectionEditorFallbackGeometryBuilder
    {
        /// <summary>
        /// Within the builder, profile parameters come first, then library dimensions, then shell
        /// plates. The source is set only on success and stays null when every branch fails.
        /// </summary>
        public static List<SectionContourMm> TryBuild(SectionDefinition definition, FemBeam.BeamGeometry.SteelProfile profile, out string source)
        {
            source = null;

            List<SectionContourMm> custom = TryBuildCustomProfile(profile);
            if (custom != null && custom.Count > 0)
            {
                source = "User-section parameters";
                return custom;
            }

            // Without a definition, only the profile-parameter branch can succeed.
            if (definition == null)
            {
                return null;
            }

            List<SectionContourMm> fromDims = TryBuildFromDimensions(definition);
            if (fromDims != null && fromDims.Count > 0)
            {
                source = "ZennoDor parametric dimensions";
                return fromDims;
            }

            List<SectionContourMm> fromShell = TryBuildFromShellPlates(definition);
            if (fromShell != null && fromShell.Count > 0)
            {
                source = "ZennoDor shell idealization";
                return fromShell;
            }

            return null;
        }

        /// <summary>
        /// Branches are checked in order and the first one whose required values are all positive
        /// wins. For example, an Opp_Type of "I" with no flange thickness falls through to the
        /// series and topology checks below.
        /// </summary>
        private static List<SectionContourMm> TryBuildCustomProfile(FemBeam.BeamGeometry.SteelProfile profile)
        {
            if (profile == null)
            {
                return null;
            }

            // Trimming and upper-casing let " box " match "BOX".
            string type = (profile.Opp_Type ?? string.Empty).Trim().ToUpperInvariant();
            // Separate top and bottom widths fall back to the common width: Opp_B_mm 200 with
            // Opp_BTop_mm 250 and no bottom value gives top 250 and bottom 200.
            double? top = profile.Opp_BTop_mm ?? profile.Opp_B_mm;
            double? bottom = profile.Opp_BBottom_mm ?? profile.Opp_B_mm;

            if (type == "I"
                && Positive(profile.Opp_H_mm)
                && Positive(top)
                && Positive(bottom)
                && Positive(profile.Opp_Tf_mm)
                && Positive(profile.Opp_Tw_mm))
            {
                // The root radius defaults to 0 when Opp_R_mm is not set.
                return One(SectionContourBuilder.BuildIpeContourMm(
                    profile.Opp_H_mm.Value,
                    top.Value,
                    bottom.Value,
                    profile.Opp_Tf_mm.Value,
                    profile.Opp_Tw_mm.Value,
                    profile.Opp_R_mm ?? 0.0));
            }

            if (type == "BOX"
                && Positive(profile.Opp_H_mm)
                && Positive(profile.Opp_B_mm)
                && Positive(profile.Opp_T_mm))
            {
                return BuildHollowRectangle(profile.Opp_B_mm.Value, profile.Opp_H_mm.Value, profile.Opp_T_mm.Value);
            }

            if (type == "HK"
                && Positive(profile.Opp_H_mm)
                && Positive(profile.Opp_B_mm)
                && Positive(profile.Opp_T_mm)
                && Positive(profile.Opp_Tw_mm))
            {
                // Opp_T_mm is passed as the flange thickness and Opp_Tw_mm as each web's
                // thickness; a missing Opp_C_mm is treated as a zero cantilever.
                return BuildHk(
                    profile.Opp_H_mm.Value,
                    profile.Opp_B_mm.Value,
                    profile.Opp_T_mm.Value,
                    profile.Opp_Tw_mm.Value,
                    profile.Opp_C_mm ?? 0.0);
            }

            if (type == "PLATE" && Positive(profile.Opp_H_mm) && Positive(profile.Opp_B_mm))
            {
                return One(BuildRectangle(profile.Opp_B_mm.Value, profile.Opp_H_mm.Value, false));
            }

            // The series checks come after the Opp_Type branches, so a HATT profile with a usable
            // Opp_Type is drawn by that type. BuildHatt returning null lets the topology branches
            // try next.
            if (string.Equals(profile.Series, "HATT", StringComparison.OrdinalIgnoreCase)
                || string.Equals(profile.Series, "HSQ", StringComparison.OrdinalIgnoreCase))
            {
                List<SectionContourMm> hatt = BuildHatt(profile);
                if (hatt != null)
                {
                    return hatt;
                }
            }

            if (profile.SectionTopology == SectionTopology.CHS)
            {
                // The diameter prefers a positive B_mm, otherwise uses H_mm, and defaults to 0
                // when neither is set, which skips the branch.
                double d = (profile.B_mm.HasValue && profile.B_mm.Value > 0.0) ? profile.B_mm.Value : (profile.H_mm.GetValueOrDefault());
                double t = profile.T_mm.GetValueOrDefault();
                if (d > 0.0 && t > 0.0)
                {
                    return BuildCircularHollow(d, t);
                }
            }

            if (profile.SectionTopology == SectionTopology.CircularSolid)
            {
                double d = (profile.B_mm.HasValue && profile.B_mm.Value > 0.0) ? profile.B_mm.Value : profile.H_mm.GetValueOrDefault();
                if (d > 0.0)
                {
                    return One(BuildCircle(d, false));
                }
            }

            if (profile.SectionTopology == SectionTopology.RHS || profile.SectionTopology == SectionTopology.SHS)
            {
                double w = profile.B_mm.GetValueOrDefault();
                // A missing H_mm defaults to the width, so a profile with only B_mm 100 and T_mm 5
                // becomes a 100 by 100 outer square with a 90 by 90 hole.
                double h = profile.H_mm.GetValueOrDefault(w);
                double t = profile.T_mm.GetValueOrDefault();
                if (w > 0.0 && h > 0.0 && t > 0.0)
                {
                    return BuildHollowRectangle(w, h, t);
                }
            }

            // Last resort: any profile with positive B_mm and T_mm is drawn as a solid rectangle
            // B_mm wide and T_mm high.
            if (profile.B_mm.HasValue && profile.B_mm.Value > 0.0 && profile.T_mm.HasValue && profile.T_mm.Value > 0.0)
            {
                return One(BuildRectangle(profile.B_mm.Value, profile.T_mm.Value, false));
            }

            return null;
        }

        /// <summary>
        /// The keys h, b, t, tf, tw, r and d are read case-insensitively, and absent or unparsable
        /// values become 0, so each topology branch checks only the values it needs.
        /// </summary>
        private static List<SectionContourMm> TryBuildFromDimensions(SectionDefinition definition)
        {
            JObject d = definition.Dimensions;
            if (d == null)
            {
                return null;
            }

            double h = Get(d, "h");
            double w = Get(d, "b");
            double t = Get(d, "t");
            double tf = Get(d, "tf");
            double tw = Get(d, "tw");
            double r = Get(d, "r");
            double diameter = Get(d, "d");

            switch (definition.Topology)
            {
                case SectionTopology.CircularSolid:
                    // Solid and hollow circles fall back to the larger of b and h when d is
                    // absent; for example b 60 with h 0 gives a 60 mm diameter.
                    if (diameter <= 0.0)
                    {
                        diameter = Math.Max(w, h);
                    }
                    return diameter > 0.0 ? One(BuildCircle(diameter, false)) : null;

                case SectionTopology.CHS:
                    if (diameter <= 0.0) diameter = Math.Max(w, h);
                    return (diameter > 0.0 && t > 0.0) ? BuildCircularHollow(diameter, t) : null;

                case SectionTopology.RectangularSolid:
                    return (w > 0.0 && h > 0.0) ? One(BuildRectangle(w, h, false)) : null;

                case SectionTopology.RHS:
                case SectionTopology.SHS:
                    return (w > 0.0 && h > 0.0 && t > 0.0) ? BuildHollowRectangle(w, h, t) : null;

                case SectionTopology.IShape:
                case SectionTopology.HSweep:
                    // Both flange widths are b, so I-shapes built from library dimensions are
                    // symmetric; r passes through as the root radius and may be 0.
                    return (w > 0.0 && h > 0.0 && tf > 0.0 && tw > 0.0) ? One(SectionContourBuilder.BuildIpeContourMm(h, w, w, tf, tw, r)) : null;

                case SectionTopology.AngularSteel:
                    return (w > 0.0 && h > 0.0 && t > 0.0) ? One(BuildAngle(w, h, t)) : null;

                case SectionTopology.UShape:
                    return (w > 0.0 && h > 0.0 && tf > 0.0 && tw > 0.0) ? One(BuildChannel(w, h, tf, tw)) : null;

                case SectionTopology.TShape:
                    return (w > 0.0 && h > 0.0 && tf > 0.0 && tw > 0.0) ? One(BuildTee(w, h, tf, tw)) : null;

                case SectionTopology.Plate:
                    // Plates prefer thickness t as the width against height h, and b becomes the
                    // width only without t; for example h 300, t 10 and b 200 give a 10 by 300
                    // rectangle.
                    if (h > 0.0 && t > 0.0)
                    {
                        return One(BuildRectangle(t, h, false));
                    }
                    if (w > 0.0 && h > 0.0)
                    {
                        return One(BuildRectangle(w, h, false));
                    }
                    return null;
            }

            // Topologies with no case here return null, so TryBuild goes on to try shell plates.
            return null;
        }

        /// <summary>
        /// Each plate is a centreline segment from (X0, Y0) to (X1, Y1), widened by half its
        /// thickness on both sides into its own rectangle. Plates are not merged, so joints appear
        /// as overlapping outlines.
        /// </summary>
        private static List<SectionContourMm> TryBuildFromShellPlates(SectionDefinition definition)
        {
            if (definition == null || definition.Shell == null || definition.Shell.Plates == null || definition.Shell.Plates.Count == 0)
            {
                return null;
            }

            List<SectionContourMm> list = new List<SectionContourMm>();
            for (int i = 0; i < definition.Shell.Plates.Count; i++)
            {
                ShellPlate plate = definition.Shell.Plates[i];
                if (plate == null || plate.Thickness <= 0.0)
                {
                    continue;
                }

                double dx = plate.X1 - plate.X0;
                double dy = plate.Y1 - plate.Y0;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // A zero-length plate has no direction for a normal and is skipped, as is any
                // plate without positive thickness.
                if (len <= 1.0e-9)
                {
                    continue;
                }

                // The unit normal is the segment direction rotated 90 degrees counter-clockwise. A
                // plate from (0,0) to (100,0) with thickness 10 has normal (0,1) and offset (0,5),
                // giving corners (0,5), (100,5), (100,-5) and (0,-5).
                double nx = -dy / len;
                double ny = dx / len;
                double ox = nx * plate.Thickness * 0.5;
                double oy = ny * plate.Thickness * 0.5;

                list.Add(BuildPolygon(new[]
                {
                    new PointD(plate.X0 + ox, plate.Y0 + oy),
                    new PointD(plate.X1 + ox, plate.Y1 + oy),
                    new PointD(plate.X1 - ox, plate.Y1 - oy),
                    new PointD(plate.X0 - ox, plate.Y0 - oy)
                }, false));
            }

            return list.Count > 0 ? list : null;
        }

        private static List<SectionContourMm> BuildCircularHollow(double diameter, double thickness)
        {
            // A wall of at least half the diameter leaves no positive inner diameter, and a solid
            // circle is returned instead; diameter 20 with thickness 10 gives inner 0.
            double inner = diameter - 2.0 * thickness;
            if (inner <= 0.0)
            {
                return One(BuildCircle(diameter, false));
            }

            // The outer circle comes first, so TryGetContourMm picks it.
            return new List<SectionContourMm>
            {
                BuildCircle(diameter, false),
                BuildCircle(inner, true)
            };
        }

        private static List<SectionContourMm> BuildHollowRectangle(double width, double height, double thickness)
        {
            // The hole is left out when the wall leaves no positive inner width or height; 100 by
            // 50 with thickness 25 gives inner height 0, so only the outer rectangle is returned.
            double innerW = width - 2.0 * thickness;
            double innerH = height - 2.0 * thickness;
            List<SectionContourMm> contours = new List<SectionContourMm> { BuildRectangle(width, height, false) };
            if (innerW > 0.0 && innerH > 0.0)
            {
                contours.Add(BuildRectangle(innerW, innerH, true));
            }
            return contours;
        }

        /// <summary>
        /// Draws two full-width flanges and two vertical webs as four separate rectangles centred
        /// on the origin, with the webs fitted between the flanges.
        /// </summary>
        private static List<SectionContourMm> BuildHk(double height, double width, double flangeThickness, double webThickness, double cantilever)
        {
            // Flanges that together are at least as tall as the section leave no room for a web,
            // so the shape is rejected with null.
            double webHeight = height - 2.0 * flangeThickness;
            if (webHeight <= 0.0)
            {
                return null;
            }

            // Each web's centre sits one cantilever plus half a web thickness in from the flange
            // edge: width 300, cantilever 20 and web 10 give x = 150 - 20 - 5 = 125, so the webs
            // are centred at -125 and 125.
            double x = width * 0.5 - cantilever - webThickness * 0.5;
            if (x <= 0.0)
            {
                // Approximate fallback if cantilever is not usable.
                x = Math.Max(webThickness * 0.5, width * 0.25);
            }

            List<SectionContourMm> list = new List<SectionContourMm>();
            list.Add(BuildRectangleAt(0.0, height * 0.5 - flangeThickness * 0.5, width, flangeThickness, false));
            list.Add(BuildRectangleAt(0.0, -height * 0.5 + flangeThickness * 0.5, width, flangeThickness, false));
            list.Add(BuildRectangleAt(-x, 0.0, webThickness, webHeight, false));
            list.Add(BuildRectangleAt(x, 0.0, webThickness, webHeight, false));
            return list;
        }

        /// <summary>
        /// H_mm is taken as the height above the bottom flange, so the overall height is Tbf_mm +
        /// H_mm, and the web height works out to H_mm minus D_mm.
        /// </summary>
        private static List<SectionContourMm> BuildHatt(FemBeam.BeamGeometry.SteelProfile profile)
        {
            if (!Positive(profile.Bt_mm) || !Positive(profile.Ttf_mm) || !Positive(profile.Tbf_mm)
                || !Positive(profile.H_mm) || !Positive(profile.Ts1_mm) || !Positive(profile.Ts2_mm))
            {
                return null;
            }

            double bt = profile.Bt_mm.Value;
            double c1 = profile.C1_mm.GetValueOrDefault();
            double c2 = profile.C2_mm.GetValueOrDefault();
            // The bottom width defaults to Bt_mm + C1_mm + C2_mm when Bb_mm is absent; Bt 200, C1
            // 30 and C2 30 give 260.
            double bb = profile.Bb_mm.HasValue && profile.Bb_mm.Value > 0.0 ? profile.Bb_mm.Value : (bt + c1 + c2);
            double tf = profile.Ttf_mm.Value;
            double tbf = profile.Tbf_mm.Value;
            double heightOuter = tbf + profile.H_mm.Value;
            double webHeight = heightOuter - profile.D_mm.GetValueOrDefault() - tbf;
            if (webHeight <= 0.0)
            {
                return null;
            }

            // Positions are measured from y = 0 at the bottom and shifted down by half the overall
            // height, which centres the section vertically. The webs sit inside the top width
            // Bt_mm with their outer faces on its edges.
            double yBot = heightOuter * 0.5;
            double xLeft = -bt * 0.5 + profile.Ts1_mm.Value * 0.5;
            double xRight = bt * 0.5 - profile.Ts2_mm.Value * 0.5;

            // Example: Tbf 20, H 300, D 0 and Ttf 15 give overall height 320 and web height 300;
            // the bottom plate is centred at y -150, the webs at 20 + 150 - 160 = 10, and the top
            // plate at 320 - 7.5 - 160 = 152.5.
            return new List<SectionContourMm>
            {
                BuildRectangleAt(0.0, tbf * 0.5 - yBot, bb, tbf, false),
                BuildRectangleAt(0.0, heightOuter - tf * 0.5 - yBot, bt, tf, false),
                BuildRectangleAt(xLeft, tbf + webHeight * 0.5 - yBot, profile.Ts1_mm.Value, webHeight, false),
                BuildRectangleAt(xRight, tbf + webHeight * 0.5 - yBot, profile.Ts2_mm.Value, webHeight, false)
            };
        }

        private static SectionContourMm BuildRectangle(double width, double height, bool hole)
        {
            return BuildRectangleAt(0.0, 0.0, width, height, hole);
        }

        /// <summary>
        /// Corners are listed counter-clockwise from bottom-left in a y-up frame. The hole flag is
        /// passed through as it is, and the winding is not reversed for holes.
        /// </summary>
        private static SectionContourMm BuildRectangleAt(double centerX, double centerY, double width, double height, bool hole = false)
        {
            double hw = width * 0.5;
            double hh = height * 0.5;
            return BuildPolygon(new[]
            {
                new PointD(centerX - hw, centerY - hh),
                new PointD(centerX + hw, centerY - hh),
                new PointD(centerX + hw, centerY + hh),
                new PointD(centerX - hw, centerY + hh)
            }, hole);
        }

        /// <summary>
        /// The circle is four counter-clockwise quarter arcs around the origin, from 0 to pi/2,
        /// pi/2 to pi and so on; a hole uses the same direction and differs only by IsHole.
        /// </summary>
        private static SectionContourMm BuildCircle(double diameter, bool hole)
        {
            double r = diameter * 0.5;
            SectionContourMm contour = new SectionContourMm { IsHole = hole };
            for (int i = 0; i < 4; i++)
            {
                double start = i * Math.PI * 0.5;
                contour.Edges.Add(new SectionEdgeMm
                {
                    Type = SectionEdgeType.Arc,
                    Cx = 0.0,
                    Cy = 0.0,
                    RadiusMm = r,
                    StartAngleRad = start,
                    EndAngleRad = start + Math.PI * 0.5,
                    SweepClockwise = false,
                    AxX = 1.0,
                    AxY = 0.0,
                    AyX = 0.0,
                    AyY = 1.0
                });
            }
            return contour;
        }

        /// <summary>
        /// An L whose legs run along the bottom and left edges of the width-by-height box, both of
        /// one thickness, traced counter-clockwise from the outer corner.
        /// </summary>
        private static SectionContourMm BuildAngle(double width, double height, double thickness)
        {
            return BuildPolygon(new[]
            {
                new PointD(-width * 0.5, -height * 0.5),
                new PointD(width * 0.5, -height * 0.5),
                new PointD(width * 0.5, -height * 0.5 + thickness),
                new PointD(-width * 0.5 + thickness, -height * 0.5 + thickness),
                new PointD(-width * 0.5 + thickness, height * 0.5),
                new PointD(-width * 0.5, height * 0.5)
            }, false);
        }

        /// <summary>
        /// A channel that opens to the right: the web is on the left edge and the flanges span the
        /// full width at top and bottom, traced counter-clockwise from the bottom-left corner.
        /// </summary>
        private static SectionContourMm BuildChannel(double width, double height, double flangeThickness, double webThickness)
        {
            return BuildPolygon(new[]
            {
                new PointD(-width * 0.5, -height * 0.5),
                new PointD(width * 0.5, -height * 0.5),
                new PointD(width * 0.5, -height * 0.5 + flangeThickness),
                new PointD(-width * 0.5 + webThickness, -height * 0.5 + flangeThickness),
                new PointD(-width * 0.5 + webThickness, height * 0.5 - flangeThickness),
                new PointD(width * 0.5, height * 0.5 - flangeThickness),
                new PointD(width * 0.5, height * 0.5),
                new PointD(-width * 0.5, height * 0.5)
            }, false);
        }

        /// <summary>
        /// The flange runs across the full width at the top, and the web is centred below it,
        /// reaching the bottom edge; the outline starts at the top-left corner and runs clockwise.
        /// </summary>
        private static SectionContourMm BuildTee(double width, double height, double flangeThickness, double webThickness)
        {
            return BuildPolygon(new[]
            {
                new PointD(-width * 0.5, height * 0.5),
                new PointD(width * 0.5, height * 0.5),
                new PointD(width * 0.5, height * 0.5 - flangeThickness),
                new PointD(webThickness * 0.5, height * 0.5 - flangeThickness),
                new PointD(webThickness * 0.5, -height * 0.5),
                new PointD(-webThickness * 0.5, -height * 0.5),
                new PointD(-webThickness * 0.5, height * 0.5 - flangeThickness),
                new PointD(-width * 0.5, height * 0.5 - flangeThickness)
            }, false);
        }

        /// <summary>
        /// Each point is joined to the next, and the modulo index joins the last back to the first,
        /// so callers list each corner once. Fewer than three points give an empty contour, which
        /// One turns into null.
        /// </summary>
        private static SectionContourMm BuildPolygon(PointD[] points, bool hole)
        {
            SectionContourMm contour = new SectionContourMm { IsHole = hole };
            if (points == null || points.Length < 3)
            {
                return contour;
            }

            for (int i = 0; i < points.Length; i++)
            {
                PointD a = points[i];
                PointD b = points[(i + 1) % points.Length];
                contour.Edges.Add(new SectionEdgeMm
                {
                    Type = SectionEdgeType.Line,
                    X0 = a.X,
                    Y0 = a.Y,
                    X1 = b.X,
                    Y1 = b.Y
                });
            }
            return contour;
        }

        /// <summary>
        /// Returns null for a null or edgeless contour, so callers treat a degenerate shape the
        /// same as a missing one.
        /// </summary>
        private static List<SectionContourMm> One(SectionContourMm contour)
        {
            return contour != null && contour.Edges.Count > 0 ? new List<SectionContourMm> { contour } : null;
        }

        /// <summary>
        /// Null, zero, negative and NaN values all count as not positive.
        /// </summary>
        private static bool Positive(double? value)
        {
            return value.HasValue && value.Value > 0.0;
        }

        /// <summary>
        /// Works like ReadDouble, but first looks the key up case-insensitively, so a stored "H"
        /// satisfies a request for "h"; missing or unparsable keys return 0.
        /// </summary>
        private static double Get(JObject dimensions, string name)
        {
            if (dimensions == null)
            {
                return 0.0;
            }

            JToken token;
            if (!dimensions.TryGetValue(name, StringComparison.OrdinalIgnoreCase, out token) || token == null || token.Type == JTokenType.Null)
            {
                return 0.0;
            }

            double value;
            if (double.TryParse(Convert.ToString(token, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }

            return 0.0;
        }
    }
}
