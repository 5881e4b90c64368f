using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using FemBeam.BeamGeometry;
using FemBeam.FloorLoads;
using FemBeam.Import.Models;

namespace FemBeam
{
    public partial class MainWindow
    {
        /// <summary>
        /// Runs the import in a fixed order. Supports need the rounded length, spans need the final
        /// deduplicated supports, profile rows are updated after the span profiles are synced, and
        /// floor pieces are built with the final support stations as references. A null session, or
        /// one without a beam, leaves all existing state untouched.
        /// </summary>
        private void CommitTeklaImportSession(TeklaImportSession session)
        {
            if (session == null || session.Beam == null)
                return;

            // 1) Beam length for import geometry, rounded up to the nearest 0.05 m
            Vector3D dVec = session.Beam.EndPointGlobal - session.Beam.StartPointGlobal;
            // Global points are in millimetres, hence the division: a 7230 mm vector gives 7.23 m.
            double teklaLength_m = dVec.Length / 1000.0;
            // Rounds up in 0.05 m steps: 7.23 / 0.05 = 144.6, whose ceiling 145 gives 7.25 m, so
            // the model beam is never shorter than the Tekla beam.
            double roundedLength_m = RoundUpToStep_m(teklaLength_m, 0.05);
            // RoundUpToStep_m returns 0 for NaN or infinite input, so a zero result falls back to
            // the unrounded length.
            if (roundedLength_m <= 1e-9)
                roundedLength_m = teklaLength_m;
            // Stations within 0.20 m of either end are treated as lying at that end, both when
            // placing supports and when deciding whether end supports must be added.
            const double snapTol_m = 0.20;

            // 2) Initial supports from Tekla
            _supportInputs.Clear();
            // Null or disabled imported supports are skipped, so only enabled ones produce
            // stations.
            foreach (ImportedSupportDto s in session.Supports)
            {
                if (s == null)
                    continue;
                if (!s.IsEnabled)
                    continue;

                // Stations are in millimetres along the beam. With a length of 7.25 m, 150 mm
                // snaps to 0 and 7100 mm snaps to 7.25, since 0.15 ≤ 0.20.
                double x_m = s.StationMm / 1000.0;
                if (Math.Abs(x_m) <= snapTol_m)
                    x_m = 0.0;
                else if (Math.Abs(roundedLength_m - x_m) <= snapTol_m)
                    x_m = roundedLength_m;
                // Stations still outside the beam after snapping are clamped to [0, length], so a
                // support beyond the end lands exactly on it.
                if (x_m < 0.0)
                    x_m = 0.0;
                if (x_m > roundedLength_m)
                    x_m = roundedLength_m;
                // Imported supports get type Y; supports added later for uncovered ends get type
                // XY.
                var item = new SupportInput
                {
                    X = x_m,
                    Type = CoreModel.SupportType.Y,
                    IsInterior = false
                };
                _supportInputs.Add(item);
            }

            // 2b) Fjern duplikater (samme stasjon), og sørg for minst to ender
            List<SupportInput> sortedSupports = _supportInputs.Where(x => x != null).OrderBy(x => x.X).ToList();
            _supportInputs.Clear();
            double? lastX = null;
            for (int i = 0; i < sortedSupports.Count; i++)
            {
                SupportInput s = sortedSupports[i];
                if (s == null) continue;
                // A station is kept only if it differs from the last kept one by more than 1e-6 m.
                // Supports at 0, 0 and 3.5 become 0 and 3.5, and two supports snapped to the same
                // end collapse into one.
                if (lastX == null || Math.Abs(s.X - lastX.Value) > 1e-6)
                {
                    _supportInputs.Add(s);
                    lastX = s.X;
                }
            }
            List<double> posListForEnd = _supportInputs.Select(x => x.X).OrderBy(x => x).ToList();
            // True when no support lies within the snap tolerance of the start, or when there are
            // no supports; an XY support is then inserted at 0. With no supports at all, both ends
            // get one.
            bool hasLeftSupport = posListForEnd.Count == 0 || posListForEnd.First() > snapTol_m;
            // Same test for the right end, using the distance from the last station to the rounded
            // length.
            bool hasRightSupport = posListForEnd.Count == 0 || (roundedLength_m - posListForEnd.Last()) > snapTol_m;

            if (hasLeftSupport)
                _supportInputs.Insert(0, new SupportInput { X = 0.0, Type = CoreModel.SupportType.XY, IsInterior = false });
            if (hasRightSupport)
                _supportInputs.Add(new SupportInput { X = roundedLength_m, Type = CoreModel.SupportType.XY, IsInterior = false });

            // 3) Spans between the support stations
            _spans.Clear();
            List<double> supPos = _supportInputs.Select(x => x.X).OrderBy(x => x).ToList();
            var boundaries = new List<double>();
            // Each support station becomes a span boundary: supports at 0, 3.5 and 7.25 give spans
            // of 3.5 m and 3.75 m.
            if (supPos.Count == 0)
            {
                boundaries.Add(0.0);
                boundaries.Add(roundedLength_m);
            }
            else
            {
                for (int si = 0; si < supPos.Count; si++)
                    boundaries.Add(supPos[si]);
            }

            // A single station can remain when the beam is shorter than the snap tolerance,
            // because then neither end gets an added support. The whole beam is then used as one
            // span.
            if (boundaries.Count < 2)
            {
                boundaries.Clear();
                boundaries.Add(0.0);
                boundaries.Add(roundedLength_m);
            }

            for (int i = 0; i < boundaries.Count - 1; i++)
            {
                double l = boundaries[i + 1] - boundaries[i];
                // Zero-length gaps are skipped rather than turned into empty spans; every span
                // starts without hinges.
                if (l <= 1e-6)
                    continue;

                var span = new SpanItem
                {
                    Length = l,
                    StartHinge = false,
                    EndHinge = false
                };
                _spans.Add(span);
            }

            // 3b) Interior markering:
            // - >2 supports: midtsupporter merkes som interior
            // - 2 supports (True-Simple): begge ender er ekte/endelige støtter, ingen interior marking
            if (_supportInputs.Count == 1)
            {
                // A lone support is an end support, never interior.
                _supportInputs[0].IsInterior = false;
            }
            else
            {
                // Relies on _supportInputs being sorted by X. With supports at 0, 3.5 and 7.25,
                // only the middle one is marked interior; with two supports, neither is.
                for (int i = 0; i < _supportInputs.Count; i++)
                {
                    bool isFirst = (i == 0);
                    bool isLast = (i == _supportInputs.Count - 1);
                    _supportInputs[i].IsInterior = !isFirst && !isLast;
                }
            }

            // Called once _spans is final and before SpanProfiles is iterated below, so the rows
            // read there come after the span sync.
            SyncSpanProfilesFromSpans();

            // 4) Profile mapping (best-effort)
            int profilnr = ResolveProfileNumberFromTekla(session.Beam.Profile);
            // A result of 0 means no library match and no custom profile could be built; the
            // design profile and span rows then keep their previous values.
            if (profilnr != 0)
            {
                SelectedDesignProfilnr = profilnr;
                // Every span row gets the same profile, because the session beam carries a single
                // profile string.
                foreach (SpanProfileRow r in SpanProfiles)
                {
                    if (r != null)
                        r.Profilnr = profilnr;
                }
            }

            // Runs whether or not a profile was resolved.
            UpdateActiveSpanProfile();

            // 5) Floor geometry from Tekla
            _floorSlabs.Clear();
            // All floor collections, including the floor loads, are emptied so the imported slabs
            // replace any earlier floor.
            _floorTransverseBeams.Clear();
            _floorPointLoads.Clear();
            _floorLineLoads.Clear();
            _floorAreaLoads.Clear();

            var importedPieces = new List<ImportedSlabPiece>();
            // The sorted final support stations are passed to each piece builder as reference
            // positions. They must be taken after the end supports were added.
            var supportRefs = _supportInputs
                .Where(x => x != null)
                .Select(x => x.X)
                .OrderBy(x => x)
                .ToList();

            foreach (ImportedFloorElementDto src in session.FloorElements)
            {
                // Elements that yield no piece return null and are dropped.
                ImportedSlabPiece piece = BuildImportedSlabPiece(src, roundedLength_m, supportRefs);
                if (piece != null)
                    importedPieces.Add(piece);
            }

            var finalSlabs = new List<FloorSlabModel>();
            // In slab-element mode each Tekla element stays a separate slab; otherwise the pieces
            // are first merged into larger slabs. Both paths add their slabs through
            // AddExpandedImportedSlab.
            if (IsTeklaSlabElementImportMode(session?.SlabImportMode))
            {
                foreach (ImportedSlabPiece piece in importedPieces)
                {
                    FloorSlabModel slab = ConvertImportedPieceToFloorSlabModel(piece);
                    if (slab != null)
                        AddExpandedImportedSlab(finalSlabs, slab);
                }
            }
            else
            {
                foreach (FloorSlabModel slab in MergeImportedSlabPiecesToLargeSlabs(importedPieces))
                {
                    if (slab != null)
                        AddExpandedImportedSlab(finalSlabs, slab);
                }
            }

            _floorSlabs.Clear();
            foreach (FloorSlabModel slab in finalSlabs)
                _floorSlabs.Add(slab);

            // Manual point, distributed and simple UDL inputs are cleared before the load cases
            // are rebuilt and the imported floor loads are pushed. The recalculation request comes
            // last, after all model data is in place.
            ClearManualLoadsForTeklaImport();
            EnsureSpanSplitCases();
            RebuildLoadCasesWithAll();
            PushImportedFloorLoadsToMainBeam();
            RequestAutoRecalc();
        }

        /// <summary>
        /// Matches Tekla profile number / profile name to FemBeam's steel profile library.
        /// If no direct match is found, a custom hat or built-up profile is created from the
        /// dimensions in the Tekla profile name.
        /// </summary>
        private int ResolveProfileNumberFromTekla(string profileName)
        {
            // An empty name returns 0, the same "not found" value the caller tests for.
            if (string.IsNullOrWhiteSpace(profileName))
                return 0;

            string raw = profileName.Trim();
            // Lookup runs from strictest to loosest: trimmed exact name ignoring case, then
            // normalized name, then generated aliases, then a newly built custom profile. The
            // first hit wins.
            string norm = NormalizeProfileKey(raw);

            // direkte treff på profilnavn
            SteelProfile p = SteelProfiles.FirstOrDefault(x =>
                x != null &&
                !string.IsNullOrWhiteSpace(x.Profile) &&
                string.Equals(x.Profile.Trim(), raw, StringComparison.OrdinalIgnoreCase));

            if (p != null)
                return p.Profilnr;

            // Normalized matching lets ' hsq 950x10/40x380' find a library entry whose name
            // normalizes to 'HSQ950*10-40*380'.
            p = SteelProfiles.FirstOrDefault(x =>
                x != null &&
                !string.IsNullOrWhiteSpace(x.Profile) &&
                string.Equals(NormalizeProfileKey(x.Profile), norm, StringComparison.OrdinalIgnoreCase));

            if (p != null)
                return p.Profilnr;

            // alias-forsøk for FemBeam-profiler
            string alias = BuildFemBeamProfileAliasFromTekla(raw);
            if (!string.IsNullOrWhiteSpace(alias))
            {
                // Aliases are joined by '|', so an HSQ name yields a THP form and an EHP form.
                // Each alias is normalized and tried in order.
                string[] parts = alias.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < parts.Length; i++)
                {
                    string a = parts[i];
                    p = SteelProfiles.FirstOrDefault(x =>
                        x != null &&
                        !string.IsNullOrWhiteSpace(x.Profile) &&
                        string.Equals(NormalizeProfileKey(x.Profile), NormalizeProfileKey(a), StringComparison.OrdinalIgnoreCase));

                    if (p != null)
                        return p.Profilnr;
                }
            }

            // HATT / OPP I / OPP HK fra Tekla
            int customProfilnr;
            // Only names starting with HSQ, HI or HK can produce a custom profile; anything else
            // ends at 0.
            if (TryCreateCustomProfileFromTekla(raw, out customProfilnr))
                return customProfilnr;

            return 0;
        }

        /// <summary>
        /// Returns one below the lowest profile number, counting 0 as the highest possible minimum,
        /// so custom numbers count downward. Existing -1 and -3 give -4, and a library without
        /// negative numbers gives -1.
        /// </summary>
        private int GetNextCustomProfilnr()
        {
            int minZennodor = 0;
            for (int i = 0; i < SteelProfiles.Count; i++)
            {
                SteelProfile sp = SteelProfiles[i];
                if (sp != null && sp.Profilnr < minZennodor)
                    minZennodor = sp.Profilnr;
            }

            if (minZennodor > 0)
                return -1;

            return minZennodor - 1;
        }

        /// <summary>
        /// Builders are tried as hat, then built-up I, then built-up HK. The HSQ, HI and HK
        /// prefixes do not overlap, so at most one of them can succeed.
        /// </summary>
        private bool TryCreateCustomProfileFromTekla(string teklaProfile, out int profilnr)
        {
            profilnr = 0;
            if (string.IsNullOrWhiteSpace(teklaProfile))
                return false;

            SteelProfile custom = null;

            if (!TryBuildHattProfileFromTekla(teklaProfile, out custom) &&
                !TryBuildOppsveistIProfileFromTekla(teklaProfile, out custom) &&
                !TryBuildOppsveistHkProfileFromTekla(teklaProfile, out custom))
                return false;

            if (custom == null)
                return false;

            string warnings;
            double neededBuckling_m;
            // The custom profile must pass TryMaterializeCustomProfile before it is used; the
            // warnings and buckling length it reports are not used here.
            if (!TryMaterializeCustomProfile(custom, out warnings, out neededBuckling_m))
                return false;

            // If a profile with the same normalized name already exists, its number is reused and
            // nothing is added, so repeated imports do not duplicate library entries.
            SteelProfile existing = SteelProfiles.FirstOrDefault(x =>
                x != null &&
                !string.IsNullOrWhiteSpace(x.Profile) &&
                string.Equals(NormalizeProfileKey(x.Profile), NormalizeProfileKey(custom.Profile), StringComparison.OrdinalIgnoreCase));

            if (existing != null)
            {
                profilnr = existing.Profilnr;
                return true;
            }

            // Only a new profile receives a number and is appended to SteelProfiles.
            custom.Profilnr = AllocateCustomProfileProfilnr_AnySeries();
            SteelProfiles.Add(custom);
            profilnr = custom.Profilnr;
            return true;
        }

        private bool TryBuildHattProfileFromTekla(string teklaProfile, out SteelProfile profile)
        {
            profile = null;

            string s = NormalizeProfileKey(teklaProfile);
            if (!s.StartsWith("HSQ"))
                return false;

            // Eksempel:
            // HSQ950*10-40*380-55*310
            s = s.Substring(3);
            // HSQ950*10-40*380-55*310 splits into the web 950*10, the top flange 40*380 and the
            // bottom flange 55*310. A three-part web such as 950*10*10 fails the length check
            // below.
            string[] seg = s.Split(new[] { '-' });
            if (seg.Length != 3)
                return false;

            string[] web = seg[0].Split(new[] { '*', 'X' }, StringSplitOptions.RemoveEmptyEntries);
            string[] bt = seg[1].Split(new[] { '*', 'X' }, StringSplitOptions.RemoveEmptyEntries);
            string[] bb = seg[2].Split(new[] { '*', 'X' }, StringSplitOptions.RemoveEmptyEntries);

            if (web.Length != 2 || bt.Length != 2 || bb.Length != 2)
                return false;

            double h;
            double ts1;
            double ts2;
            double ttf;
            double bttop;
            double tbf;
            double bbot;

            // The web part gives the height and one web thickness, which is used for both sides;
            // each flange part is thickness then width.
            if (!TryParseMm(web[0], out h)) return false;
            if (!TryParseMm(web[1], out ts1)) return false;
            ts2 = ts1;

            if (!TryParseMm(bt[0], out ttf)) return false;
            if (!TryParseMm(bt[1], out bttop)) return false;

            if (!TryParseMm(bb[0], out tbf)) return false;
            if (!TryParseMm(bb[1], out bbot)) return false;

            // C er halvparten av breddeøkningen fra toppflens til bunnflens på hver side.
            double c = 0.5 * (bbot - bttop);
            if (c < 0.0) c = 0.0;

            var hp = new SteelProfile
            {
                Series = "HATT",
                Profile = BuildHattProfileName(h, ts1, ts2, bttop, ttf, bbot, tbf),
                IsManualProfileName = false,

                H_mm = h,
                Bt_mm = bttop,
                D_mm = 8.0,

                Ttf_mm = ttf,
                Ts1_mm = ts1,
                Ts2_mm = ts2,
                C1_mm = c,
                C2_mm = c,

                Bb_mm = bbot,
                Tbf_mm = tbf
            };

            SteelProfile.HattYProps y;
            string error;
            // The profile is returned only when the hat section property calculation succeeds; the
            // computed properties serve only as that check.
            if (!hp.TryCalcHatt_Iy_We_Wp_Yy(out y, out error, true))
                return false;

            profile = hp;
            return true;
        }

        private bool TryBuildOppsveistHkProfileFromTekla(string teklaProfile, out SteelProfile profile)
        {
            profile = null;

            string s = NormalizeProfileKey(teklaProfile);
            if (!s.StartsWith("HK"))
                return false;

            // Eksempel:
            // HK1000-10-40*310-55
            s = s.Substring(2);
            // HK1000-10-40*310-55 gives height 1000, web 10, a flange 40 thick and 310 wide, and c
            // 55. Exactly four dash-separated parts are required.
            string[] seg = s.Split(new[] { '-' });
            if (seg.Length != 4)
                return false;

            double h;
            double s0;
            double t;
            double b;
            double c;

            if (!TryParseMm(seg[0], out h)) return false;
            if (!TryParseMm(seg[1], out s0)) return false;

            string[] fl = seg[2].Split(new[] { '*', 'X' }, StringSplitOptions.RemoveEmptyEntries);
            if (fl.Length != 2) return false;
            if (!TryParseMm(fl[0], out t)) return false;
            if (!TryParseMm(fl[1], out b)) return false;

            if (!TryParseMm(seg[3], out c)) return false;

            var hk = new SteelProfile
            {
                Series = "Oppsveist",   // viktig: holde oppsveist-serien i FemBeam
                Opp_Type = "HK",
                Profile = BuildOppsveistHkProfileName(h, s0, t, b, c),
                IsManualProfileName = false,

                Opp_H_mm = h,
                Opp_B_mm = b,
                Opp_T_mm = t,
                Opp_Tw_mm = s0,
                Opp_C_mm = c
            };

            SteelProfile.OppProps y;
            string error;
            // Returned only if the built-up property calculation succeeds.
            if (!hk.TryCalcOppsveist_Props(out y, out error))
                return false;

            profile = hk;
            return true;
        }

        private bool TryBuildOppsveistIProfileFromTekla(string teklaProfile, out SteelProfile profile)
        {
            profile = null;

            string s = NormalizeProfileKey(teklaProfile);
            if (!s.StartsWith("HI"))
                return false;

            // Eksempel:
            // HI1000-10-40*340
            s = s.Substring(2);
            // HI1000-10-40*340 gives height 1000, web 10 and a flange 40 thick and 340 wide, named
            // OPP-I-1000x340-tf40-tw10.
            string[] seg = s.Split(new[] { '-' });
            if (seg.Length != 3)
                return false;

            double h;
            double tw;
            double tf;
            double bf;

            if (!TryParseMm(seg[0], out h)) return false;
            if (!TryParseMm(seg[1], out tw)) return false;

            string[] fl = seg[2].Split(new[] { '*', 'X' }, StringSplitOptions.RemoveEmptyEntries);
            if (fl.Length != 2) return false;
            if (!TryParseMm(fl[0], out tf)) return false;
            if (!TryParseMm(fl[1], out bf)) return false;

            var iReduced = new SteelProfile
            {
                Series = "Oppsveist",      // holde oppsveist-serien
                Opp_Type = "I",
                Profile = BuildOppsveistIProfileName(h, tw, tf, bf),
                IsManualProfileName = false,

                Opp_H_mm = h,
                Opp_B_mm = bf,
                Opp_Tf_mm = tf,
                Opp_Tw_mm = tw
            };

            SteelProfile.OppProps y;
            string error;
            if (!iReduced.TryCalcOppsveist_Props(out y, out error))
                return false;

            profile = iReduced;
            return true;
        }

        private bool TryParseMm(string s, out double value)
        {
            value = 0.0;
            if (string.IsNullOrWhiteSpace(s))
                return false;

            // Commas become points and parsing uses the invariant culture, so '12,5' and '12.5'
            // both give 12.5 whatever the system locale.
            s = s.Trim().Replace(",", ".");
            return double.TryParse(
                s,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out value);
        }

        private string BuildHattProfileName(
            double h,
            double ts1,
            double ts2,
            double bt,
            double ttf,
            double bb,
            double tbf)
        {
            // Equal web thicknesses give a THP name; different ones give an EHP name carrying both
            // thicknesses. Height 950, web 10/10, top 40x380 and bottom 55x310 give
            // THP950x10-40x380-55x310.
            if (Math.Abs(ts1 - ts2) <= 1e-9)
            {
                return
                    "THP" + FormatMm(h) + "x" + FormatMm(ts1) +
                    "-" + FormatMm(ttf) + "x" + FormatMm(bt) +
                    "-" + FormatMm(tbf) + "x" + FormatMm(bb);
            }

            return
                "EHP" + FormatMm(h) + "x" + FormatMm(ts1) + "*" + FormatMm(ts2) +
                "-" + FormatMm(ttf) + "x" + FormatMm(bt) +
                "-" + FormatMm(tbf) + "x" + FormatMm(bb);
        }

        private string BuildOppsveistHkProfileName(
            double h,
            double s,
            double t,
            double b,
            double c)
        {
            return
                "HK" + FormatMm(h) +
                "-" + FormatMm(s) +
                "-" + FormatMm(t) + "x" + FormatMm(b) +
                "-" + FormatMm(c);
        }

        private string BuildOppsveistIProfileName(
            double h,
            double tw,
            double tf,
            double b)
        {
            return
                "OPP-I-" + FormatMm(h) +
                "x" + FormatMm(b) +
                "-tf" + FormatMm(tf) +
                "-tw" + FormatMm(tw);
        }

        private string FormatMm(double v)
        {
            // Whole numbers print without decimals and others with up to three: 10 gives '10',
            // 10.5 gives '10.5', 10.12345 gives '10.123'.
            if (Math.Abs(v - Math.Round(v)) <= 1e-9)
                return ((int)Math.Round(v)).ToString();

            return v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        private string NormalizeProfileKey(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return string.Empty;

            // ' hsq 950x10/40x380 ' becomes 'HSQ950*10-40*380'. Every letter X becomes '*',
            // including an X inside a word, and runs of dashes collapse to one.
            s = s.Trim().ToUpperInvariant();
            s = s.Replace(" ", "");
            s = s.Replace("X", "*");
            s = s.Replace("×", "*");
            s = s.Replace("_", "");
            s = s.Replace("/", "-");
            s = s.Replace("--", "-");
            while (s.Contains("--"))
                s = s.Replace("--", "-");

            return s;
        }

        /// <summary>
        /// Konverterer Tekla-profilnavn (HK/HI/HSQ) til FemBeams interne aliasformat.
        /// Flere alias skilles med '|'.
        /// </summary>
        private string BuildFemBeamProfileAliasFromTekla(string teklaProfile)
        {
            if (string.IsNullOrWhiteSpace(teklaProfile))
                return string.Empty;

            // HK names come back normalized, HI and HSQ names become FemBeam-style names, and
            // anything else comes back normalized. The result is only used for library lookup.
            string s = NormalizeProfileKey(teklaProfile);

            // 1) Oppsveist HK-format: returneres normalisert
            if (s.StartsWith("HK"))
                return s;

            // 2) Oppsveist I-format: konverter til FemBeams interne OPP I-alias
            string oppName;
            if (s.StartsWith("HI") && TryConvertTeklaHiToFemBeamOppIAlias(s, out oppName))
                return oppName;

            // 3) Hatt:-format: konverter til FemBeams THP/EHP alias
            string thpName;
            string ehpName;
            if (s.StartsWith("HSQ") && TryConvertTeklaHsqToFemBeamHattAliases(s, out thpName, out ehpName))
            {
                return (thpName + "|" + ehpName);
            }

            // Andre: returner som-er normalisert
            return s;
        }

        /// <summary>
        /// Tekla I-profilformat: HI&lt;H&gt;-&lt;tw&gt;-&lt;tf&gt;*&lt;bf&gt;.
        /// FemBeam OPP I-alias: OPP-I-&lt;H&gt;x&lt;bf&gt;-tf&lt;tf&gt;-tw&lt;tw&gt;.
        /// </summary>
        private bool TryConvertTeklaHiToFemBeamOppIAlias(string teklaNorm, out string oppIName)
        {
            oppIName = string.Empty;
            if (string.IsNullOrWhiteSpace(teklaNorm))
                return false;

            string s = NormalizeProfileKey(teklaNorm);
            if (!s.StartsWith("HI"))
                return false;

            s = s.Substring(2);
            string[] seg = s.Split(new[] { '-' });
            if (seg.Length != 3)
                return false;

            double h;
            double tw;
            double tf;
            double bf;
            if (!TryParseMm(seg[0], out h)) return false;
            if (!TryParseMm(seg[1], out tw)) return false;

            string[] fl = seg[2].Split(new[] { '*', 'X' }, StringSplitOptions.RemoveEmptyEntries);
            if (fl.Length != 2)
                return false;
            if (!TryParseMm(fl[0], out tf)) return false;
            if (!TryParseMm(fl[1], out bf)) return false;

            // FemBeam OPP I alias
            oppIName = BuildOppsveistIProfileName(h, tw, tf, bf);
            return true;
        }

        /// <summary>
        /// Tekla Hatt-import: HSQ&lt;H&gt;*&lt;Tw&gt;[*&lt;Tw2&gt;]-&lt;tf&gt;*&lt;B&gt;-&lt;tbf&gt;*&lt;bb&gt;
        /// til FemBeam alias: THP/EHP&lt;H&gt;X&lt;Tw...&gt;-&lt;tf&gt;X&lt;B&gt;-&lt;tbf&gt;X&lt;bb&gt;
        /// </summary>
        private bool TryConvertTeklaHsqToFemBeamHattAliases(
            string teklaNorm,
            out string thpName,
            out string ehpName)
        {
            thpName = string.Empty;
            ehpName = string.Empty;

            if (string.IsNullOrWhiteSpace(teklaNorm))
                return false;

            string s = NormalizeProfileKey(teklaNorm);
            if (!s.StartsWith("HSQ"))
                return false;

            // Eksempler:
            // HSQ950*10-40*380-55*310
            // HSQ950*10*10-40*380-55*310
            //
            //   webpart = HSQ950*10  eller HSQ950*10*10
            //   seg[1]  = 40*380
            //   seg[2]  = 55*310
            s = s.Substring(3);
            string[] seg = s.Split(new[] { '-' });
            if (seg.Length != 3)
                return false;

            // Only '*' is needed as a separator because the input is already normalized.
            string[] web = seg[0].Split(new[] { '*' }, StringSplitOptions.RemoveEmptyEntries);
            string[] bt = seg[1].Split(new[] { '*' }, StringSplitOptions.RemoveEmptyEntries);
            string[] bb = seg[2].Split(new[] { '*' }, StringSplitOptions.RemoveEmptyEntries);

            if (bt.Length != 2 || bb.Length != 2)
                return false;

            string h = web.Length >= 1 ? web[0] : "";
            string ttf = bt[0];
            string bttop = bt[1];
            string tbf = bb[0];
            string bbot = bb[1];

            if (string.IsNullOrWhiteSpace(h) ||
                string.IsNullOrWhiteSpace(ttf) ||
                string.IsNullOrWhiteSpace(bttop) ||
                string.IsNullOrWhiteSpace(tbf) ||
                string.IsNullOrWhiteSpace(bbot))
                return false;

            string webDef;
            // A two-part web gives one name, used for both the THP and the EHP alias.
            if (web.Length == 2)
            {
                // Enkel webtykkelse
                // HSQ950*10
                webDef = web[1];

                thpName =
                    "THP" + h + "X" + webDef +
                    "-" + ttf + "X" + bttop +
                    "-" + tbf + "X" + bbot;

                // EHP-navnet er det samme som THP-navnet
                ehpName = thpName;
                return true;
            }

            // A three-part web keeps both thicknesses as 'a*b'. HSQ950*10*12-40*380-55*310 gives
            // THP950X10*12-40X380-55X310 and the same with EHP, returned as THP|EHP so the THP
            // form is tried first.
            if (web.Length == 3)
            {
                // To webtykkelser
                // HSQ950*10*10
                string bProxy = web[1];
                string twLang = web[2];

                string webLang = bProxy + "*" + twLang;

                ehpName =
                    "EHP" + h + "X" + webLang +
                    "-" + ttf + "X" + bttop +
                    "-" + tbf + "X" + bbot;

                // Samt THP-fallback:
                thpName =
                    "THP" + h + "X" + webLang +
                    "-" + ttf + "X" + bttop +
                    "-" + tbf + "X" + bbot;

                return true;
            }

            return false;
        }

        private static double RoundUpToStep_m(double value_m, double step_m)
        {
            // NaN or infinite input gives 0; a step at or below 1e-12 leaves the value unrounded.
            if (double.IsNaN(value_m) || double.IsInfinity(value_m)) return 0.0;
            if (step_m <= 1e-12) return value_m;
            return Math.Ceiling(value_m / step_m) * step_m;
        }

        /// <summary>
        /// Snaps to 0 or to the beam length when within tol, checking the start first.
        /// </summary>
        private static double SnapToBeamEndIfClose_m(double x_m, double beamLength_m, double tol_m)
        {
            if (Math.Abs(x_m) <= tol_m)
                return 0.0;
            if (Math.Abs(beamLength_m - x_m) <= tol_m)
                return beamLength_m;
            return x_m;
        }

        /// <summary>
        /// Snap til nærmeste &quot;reelle&quot; referanse innen tol: start, slutt, eller støttenes stasjoner (m).
        /// </summary>
        private static double SnapToNearestBeamOrSupport_m(
            double x_m,
            double beamLength_m,
            IList<double> supportStations_m,
            double tol_m)
        {
            // Picks the closest of start, end and each finite support station within tol; on equal
            // distances the earlier candidate is kept. With x 3.4, length 7.25, supports 0, 3.5
            // and 7.25 and tol 0.2, the support at 3.5 wins at distance 0.1.
            double best = x_m;
            double bestD = double.MaxValue;
            double dStart = Math.Abs(x_m - 0.0);
            if (dStart <= tol_m && dStart < bestD) { best = 0.0; bestD = dStart; }
            double dEnd = Math.Abs(x_m - beamLength_m);
            if (dEnd <= tol_m && dEnd < bestD) { best = beamLength_m; bestD = dEnd; }
            if (supportStations_m != null)
            {
                for (int i = 0; i < supportStations_m.Count; i++)
                {
                    double sPos = supportStations_m[i];
                    if (double.IsNaN(sPos) || double.IsInfinity(sPos))
                        continue;
                    double d = Math.Abs(x_m - sPos);
                    if (d <= tol_m && d < bestD)
                    {
                        best = sPos;
                        bestD = d;
                    }
                }
            }

            return best;
        }

        private void ClearManualLoadsForTeklaImport()
        {
            // Each clear is wrapped on its own, so an exception from one list does not stop the
            // others from being cleared.
            try { _pointLoadInputs.Clear(); } catch { }
            try { _distLoadInputs.Clear(); } catch { }
            try { _simpleUdlInputs.Clear(); } catch { }
        }

        /// <summary>
        /// Maps an imported slab name and thickness to a slab property name in the slab library.
        /// </summary>
        private string ResolveImportedSlabPropName(string mappedName, double thicknessMm)
        {
            string incoming = (mappedName ?? "").Trim();
            string upper = incoming.ToUpperInvariant();
            // Thickness rounds half away from zero: 264.5 mm becomes 265.
            int thicknessI = (int)Math.Round(thicknessMm, MidpointRounding.AwayFromZero);

            // 1) Eksakt navn alltid først
            SlabProp exact = SlabPropLibrary.Items.FirstOrDefault(x =>
                x != null &&
                string.Equals(x.Name ?? "", incoming, StringComparison.OrdinalIgnoreCase));

            if (exact != null)
                return exact.Name;

            // 2) HD/Solid ut fra navn og tykkelse
            if (IsHollowCoreName(upper))
            {
                // A hollow-core name with 265 mm thickness looks for 'HD265'.
                string hdName = "HD" + thicknessI;
                SlabProp hdExact = SlabPropLibrary.Items.FirstOrDefault(x =>
                    x != null &&
                    string.Equals(x.Name ?? "", hdName, StringComparison.OrdinalIgnoreCase));
                if (hdExact != null)
                    return hdExact.Name;
            }

            if (IsSolidSlabName(upper))
            {
                // Tried only after the hollow-core lookup fails, so a name that passes both tests
                // prefers HD.
                string solidName = "Solid" + thicknessI;
                SlabProp solidExact = SlabPropLibrary.Items.FirstOrDefault(x =>
                    x != null &&
                    string.Equals(x.Name ?? "", solidName, StringComparison.OrdinalIgnoreCase));
                if (solidExact != null)
                    return solidExact.Name;
            }

            // 3) Bevar eksisterende semantikk fra Tekla-navnet hvis det allerede er kode.
            // Viktig: HD-navn skal fortsatt behandles som HD, ikke som massiv dekke.
            if (upper.StartsWith("HD"))
            {
                SlabProp hdDirect = SlabPropLibrary.Items.FirstOrDefault(x =>
                    x != null &&
                    string.Equals(x.Name ?? "", incoming, StringComparison.OrdinalIgnoreCase));
                if (hdDirect != null)
                    return hdDirect.Name;
            }

            if (upper.StartsWith("SOLID"))
            {
                SlabProp solidDirect = SlabPropLibrary.Items.FirstOrDefault(x =>
                    x != null &&
                    string.Equals(x.Name ?? "", incoming, StringComparison.OrdinalIgnoreCase));
                if (solidDirect != null)
                    return solidDirect.Name;
            }

            // 4) Fallback: prøv riktig Solid/HD ut fra navnet
            string fallbackName = IsHollowCoreName(upper)
                ? ("HD" + thicknessI)
                : ("Solid" + thicknessI);

            // Names not recognised as hollow core fall back to 'Solid' plus the thickness.
            SlabProp fallbackExact = SlabPropLibrary.Items.FirstOrDefault(x =>
                x != null &&
                string.Equals(x.Name ?? "", fallbackName, StringComparison.OrdinalIgnoreCase));

            if (fallbackExact != null)
                return fallbackExact.Name;

            // 5) Ingen gode treff -> ingen slabprop
            SlabProp noSlab = SlabPropLibrary.Items.FirstOrDefault(x =>
                x != null &&
                string.Equals(x.Name ?? "", "No slab", StringComparison.OrdinalIgnoreCase));

            // 'No slab' is returned even when the library has no such entry.
            return noSlab != null ? noSlab.Name : "No slab";
        }

        private bool IsHollowCoreName(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return false;

            // Matching is by substring on the upper-cased name, so any name containing 'HD' counts
            // as hollow core.
            return s.Contains("HOLLOWCORE")
                || s.Contains("HULD")
                || s.Contains("HULDEKKE")
                || s.Contains("HD");
        }

        private bool IsSolidSlabName(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return false;

            return s.Contains("BETONGDEKKE")
                || s.Contains("MASSIVDEKKE")
                || s.Contains("MASSIVEDEKKE")
                || s.Contains("MASSIV")
                || s.Contains("SOLID");
        }

        private string ResolveImportedLoadSetName(string mappedName)
        {
            // Tries the trimmed mapped name, then 'Default LoadSet', then 'Residential' in the
            // library. If none exists, the literal 'Residential' is returned.
            FloorLoadSet exact = FloorLoadSetLibrary.FindByName((mappedName ?? "").Trim());
            if (exact != null)
                return exact.Name;

            exact = FloorLoadSetLibrary.FindByName("Default LoadSet");
            if (exact != null)
                return exact.Name;

            exact = FloorLoadSetLibrary.FindByName("Residential");
            if (exact != null)
                return exact.Name;

            return "Residential";
        }
    }
}
