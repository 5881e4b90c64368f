/*
 * Rebuilds and copies editor state for the main window. It refreshes the load-case lists shown in
 * the UI, each with a synthetic "All" entry. It makes field-by-field copies of span rows,
 * supports, loads, combinations and floor-editor items, and uses those copies to refill the
 * floor-editor collections and the shared floor load-set and slab-property libraries from a
 * project DTO. Reflection helpers capture and reapply a view model's scalar properties as a JToken
 * bag, call parameterless methods by name, read and write double-valued members by name, and
 * collect ULS per-span rows from grid items by trying alternative property names. Almost every
 * step swallows its exceptions, so a failure leaves whatever state was reached up to that point.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Reflection;
using System.Runtime;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using ZennoDor.SectionLibrary;
using ControlsColor = System.Windows.Media.Color;
using FemBeam.CoreModel;
using FemBeam.Design;
using FemBeam.FloorLoads;
using FemBeam.FrameEngine;
using FemBeam.Import;
using FemBeam.TemporaryStructures;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GlobalLoadType = FemBeam.CoreModel.LoadType;
using GlobalLoadCase = FemBeam.CoreModel.LoadCase;
using GlobalLoadCombination = FemBeam.CoreModel.LoadCombination;

namespace FemBeam
{
    public partial class MainWindow : Window, IJointsShearProvider, INotifyPropertyChanged
    {
        // ==============================
        //  A-2) Floor editor (UI + lokalt redigerings-model)
        // ==============================

        private void RebuildLoadCaseUiCollections_NoMutate()
        {
            // The whole rebuild sits in an empty catch, so an exception part-way leaves a
            // collection cleared or only partly filled and skips the later sync calls.
            try
            {
                // Each target collection is null-checked on its own, so a missing one does not
                // stop the others from being rebuilt.
                if (LoadCasesWithAll != null)
                {
                    LoadCasesWithAll.Clear();
                    // The synthetic "All" entry goes first, so index 0 is the all-cases choice. It
                    // is a new object on every rebuild, so a reference kept to an earlier "All"
                    // entry will not match the new one.
                    LoadCasesWithAll.Add(new GlobalLoadCase
                    {
                        Key = "All",
                        Name = "All",
                        Type = GlobalLoadType.Generated,
                        IsPrimary = false,
                        PatternKey = "All",
                        SpanIndex = 1
                    });

                    // A null _cases is treated as empty and null entries are skipped. The
                    // remaining cases keep the order of _cases.
                    foreach (var c in (_cases ?? new ObservableCollection<GlobalLoadCase>()).Where(x => x != null))
                        LoadCasesWithAll.Add(c);
                }

                if (LoadCaseKeysWithAll != null)
                {
                    LoadCaseKeysWithAll.Clear();
                    // The key list mirrors the case list with "All" first. Keys are added as they
                    // stand, so duplicate keys in _cases stay duplicated here.
                    LoadCaseKeysWithAll.Add("All");
                    foreach (var c in (_cases ?? new ObservableCollection<GlobalLoadCase>()).Where(x => x != null))
                        LoadCaseKeysWithAll.Add(c.Key);
                }

                // LoadCasesSpan: spennvis + felles
                if (LoadCasesSpan != null)
                {
                    LoadCasesSpan.Clear();

                    // Span 1 is the default when the active key cannot be parsed, parsing throws,
                    // or the parsed span is zero or negative.
                    int activeSpan = 1;
                    try
                    {
                        string p;
                        int s;
                        // If parsing succeeds with s = 2, activeSpan becomes 2 and only cases
                        // whose SpanIndex is 2 are listed.
                        if (GlobalLoadCase.TryParsePatternAndSpan(_activeCaseKey, out p, out s) && s > 0)
                            activeSpan = s;
                    }
                    catch { }

                    var bySpan = (_cases ?? new ObservableCollection<GlobalLoadCase>())
                        .Where(c => c != null && c.SpanIndex == activeSpan)
                        .ToList();

                    // If no case matches the active span, every non-null case is listed instead,
                    // so the span list is empty only when there are no cases at all.
                    foreach (var c in (bySpan.Count > 0 ? bySpan : (_cases ?? new ObservableCollection<GlobalLoadCase>()).Where(c => c != null).ToList()))
                        LoadCasesSpan.Add(c);
                }

                // Oppdater comboer og dropslist også om Last-kilden er UI
                TryInvokeNoThrow("SyncActiveCaseCombos");
                // Both sync methods are looked up by name and run after all three lists are
                // rebuilt, combos first and then the loads filter. A missing method is simply
                // skipped.
                TryInvokeNoThrow("ApplyLoadsFilterNowOrDefer");
            }
            catch
            {
            }
        }

        /// <summary>
        /// MigrateLegacySectionClassIfNeeded runs on the source row before copying, so the input is
        /// mutated and the copy carries the migrated values. Material and classification
        /// assignments are deep-copied through Clone, or replaced by fresh defaults when null. All
        /// other members are copied by assignment.
        /// </summary>
        private SpanProfileRow CloneSpanRow(SpanProfileRow r)
        {
            if (r == null) return null;
            MigrateLegacySectionClassIfNeeded(r);
            return new SpanProfileRow
            {
                SpanNo = r.SpanNo,
                Length_m = r.Length_m,
                Profilnr = r.Profilnr,
                SectionClass = r.SectionClass,
                MaterialAssignment = r.MaterialAssignment?.Clone() ?? new FemBeam.CoreModel.SpanMaterialAssignment(),
                SectionClassification = r.SectionClassification?.Clone() ?? new FemBeam.CoreModel.SectionClassificationAssignment(),
                DirectionalClassMigrationSource = r.DirectionalClassMigrationSource,
                StartHinge = r.StartHinge,
                EndHinge = r.EndHinge,
                StartHingeOffset_m = r.StartHingeOffset_m,
                EndHingeOffset_m = r.EndHingeOffset_m
            };
        }

        /// <summary>
        /// The copy's IsElastic is forced to false for Simple supports even when the source flag is
        /// set. Kz and Kr are still copied unchanged, so a Simple copy keeps its stiffness values
        /// but never reports itself as elastic.
        /// </summary>
        private static SupportInput CloneSupport(SupportInput s)
        {
            if (s == null) return null;
            return new SupportInput
            {
                X = s.X,
                Type = s.Type,
                Kz = s.Kz,
                Kr = s.Kr,
                IsElastic = (s.Type != SupportType.Simple) && s.IsElastic
            };
        }

        /// <summary>
        /// CaseKey and Origin are carried over, so the copy stays in the same load case and keeps
        /// its origin marker.
        /// </summary>
        private static PointLoadInput ClonePointLoad(PointLoadInput p)
        {
            if (p == null) return null;
            return new PointLoadInput
            {
                Beam = p.Beam,
                X = p.X,
                PkN = p.PkN,
                Type = p.Type,
                CaseKey = p.CaseKey,
                Origin = p.Origin
            };
        }

        /// <summary>
        /// Copies both ends of the distributed load. XStart/XEnd and QStart/QEnd are taken as they
        /// stand, with no reordering or validation.
        /// </summary>
        private static DistLoadInput CloneDistLoad(DistLoadInput d)
        {
            if (d == null) return null;
            return new DistLoadInput
            {
                Beam = d.Beam,
                XStart = d.XStart,
                XEnd = d.XEnd,
                QStart = d.QStart,
                QEnd = d.QEnd,
                Type = d.Type,
                CaseKey = d.CaseKey,
                Origin = d.Origin
            };
        }

        /// <summary>
        /// WholeBeam is copied alongside QkNpm, so the copy keeps the same whole-beam or partial
        /// choice as the source.
        /// </summary>
        private static SimpleUdlInput CloneSimpleUdl(SimpleUdlInput u)
        {
            if (u == null) return null;
            return new SimpleUdlInput
            {
                Beam = u.Beam,
                QkNpm = u.QkNpm,
                WholeBeam = u.WholeBeam,
                Type = u.Type,
                CaseKey = u.CaseKey,
                Origin = u.Origin
            };
        }

        /// <summary>
        /// The factor dictionary is rebuilt as case-insensitive whatever comparer the source used.
        /// Keys that differ only in case collapse into one entry. For example, "G"=1.35 followed by
        /// "g"=1.2 leaves a single entry under "G" with value 1.2.
        /// </summary>
        private static GlobalLoadCombination CloneCombination(GlobalLoadCombination c)
        {
            if (c == null) return null;

            var n = new GlobalLoadCombination
            {
                Name = c.Name,
                FullName = c.FullName,
                LimitState = c.LimitState,
                Factors = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            };

            if (c.Factors != null)
            {
                foreach (var kv in c.Factors)
                    n.Factors[kv.Key] = kv.Value;
            }

            // Derives the short name from FullName on the copy. If that throws, the copied Name is
            // kept.
            try { n.EnsureShortNameFromFullName(); } catch { }

            return n;
        }

        /// <summary>
        /// The polygon goes into a new list, so editing the copy's vertex list does not change the
        /// source. A null Poly becomes an empty list.
        /// </summary>
        private static FloorSlabModel CloneFloorSlab(FloorSlabModel s)
        {
            if (s == null) return null;

            var pts = new List<Point>();
            var src = s.Poly ?? new List<Point>();
            for (int i = 0; i < src.Count; i++)
            {
                var p = src[i];
                pts.Add(new Point(p.X, p.Y));
            }

            return new FloorSlabModel
            {
                Poly = pts,
                Side = s.Side,
                SurfaceLoad_kNpm2 = s.SurfaceLoad_kNpm2,
                Type = s.Type,
                ShareToMain = s.ShareToMain,
                TransferMode = s.TransferMode,
                LoadSetName = s.LoadSetName,
                SlabPropName = s.SlabPropName
            };
        }

        /// <summary>
        /// Copies position, side, length and reaction share. A null input yields null, and
        /// RestoreFloorEditorModel never passes one.
        /// </summary>
        private static TransverseBeamModel CloneTransverseBeam(TransverseBeamModel b)
        {
            if (b == null) return null;
            return new TransverseBeamModel
            {
                XOnMain_m = b.XOnMain_m,
                Side = b.Side,
                Length_m = b.Length_m,
                ReactionShareToMain = b.ReactionShareToMain
            };
        }

        /// <summary>
        /// Id and HostSlabId are copied unchanged, so the copy still points at the same host slab
        /// by id.
        /// </summary>
        private static FloorPointLoadModel CloneFloorPointLoad(FloorPointLoadModel p)
        {
            if (p == null) return null;
            return new FloorPointLoadModel
            {
                Id = p.Id,
                Name = p.Name,
                HostSlabId = p.HostSlabId,
                DistributionFactor = p.DistributionFactor,
                Side = p.Side,
                X = p.X,
                Y = p.Y,
                Gk_kN = p.Gk_kN,
                Qk_kN = p.Qk_kN,
                Sk_kN = p.Sk_kN
            };
        }

        /// <summary>
        /// Start and End are assigned directly, together with the start and end values of the G, Q
        /// and S load components.
        /// </summary>
        private static FloorLineLoadModel CloneFloorLineLoad(FloorLineLoadModel l)
        {
            if (l == null) return null;
            return new FloorLineLoadModel
            {
                Id = l.Id,
                Name = l.Name,
                HostSlabId = l.HostSlabId,
                DistributionFactor = l.DistributionFactor,
                Side = l.Side,
                Start = l.Start,
                End = l.End,
                GkStart_kN = l.GkStart_kN,
                QkStart_kN = l.QkStart_kN,
                SkStart_kN = l.SkStart_kN,
                GkEnd_kN = l.GkEnd_kN,
                QkEnd_kN = l.QkEnd_kN,
                SkEnd_kN = l.SkEnd_kN
            };
        }

        /// <summary>
        /// Returns null for null input. CloneFloorAreaLoad relies on this to tell a missing plane
        /// point apart and substitute a default.
        /// </summary>
        private static AreaLoadPlanePoint CloneAreaLoadPlanePoint(AreaLoadPlanePoint p)
        {
            if (p == null) return null;
            return new AreaLoadPlanePoint
            {
                Position = p.Position,
                Gk_kNpm2 = p.Gk_kNpm2,
                Qk_kNpm2 = p.Qk_kNpm2,
                Sk_kNpm2 = p.Sk_kNpm2
            };
        }

        /// <summary>
        /// The polygon is copied into a new list, and a null source polygon becomes empty. Any
        /// missing plane point is replaced by a default instance, so the copy always has three
        /// non-null plane points.
        /// </summary>
        private static FloorAreaLoadModel CloneFloorAreaLoad(FloorAreaLoadModel a)
        {
            if (a == null) return null;

            var polySrc = a.Polygon ?? new List<Point>();
            var polyDst = new List<Point>(polySrc.Count);
            for (int i = 0; i < polySrc.Count; i++)
            {
                var p = polySrc[i];
                polyDst.Add(new Point(p.X, p.Y));
            }

            return new FloorAreaLoadModel
            {
                Id = a.Id,
                Name = a.Name,
                HostSlabId = a.HostSlabId,
                DistributionFactor = a.DistributionFactor,
                Side = a.Side,
                Polygon = polyDst,
                PlaneP1 = CloneAreaLoadPlanePoint(a.PlaneP1) ?? new AreaLoadPlanePoint(),
                PlaneP2 = CloneAreaLoadPlanePoint(a.PlaneP2) ?? new AreaLoadPlanePoint(),
                PlaneP3 = CloneAreaLoadPlanePoint(a.PlaneP3) ?? new AreaLoadPlanePoint(),
                UseSlabGeometry = a.UseSlabGeometry,
                LockPlanePointsToFirstThreeVertices = a.LockPlanePointsToFirstThreeVertices
            };
        }

        /// <summary>
        /// All five floor-editor collections are cleared and refilled with copies from the DTO, so
        /// editor objects are never shared with the DTO. A null DTO clears every existing
        /// collection and leaves it empty. A collection whose field is null is skipped.
        /// </summary>
        private void RestoreFloorEditorModel(FemBeamProjectDto dto)
        {
            if (_floorSlabs != null)
            {
                _floorSlabs.Clear();
                // A null DTO or a null list leaves this collection empty, and null items in the
                // list are dropped.
                if (dto != null && dto.FloorSlabs != null)
                {
                    foreach (var s in dto.FloorSlabs.Where(x => x != null))
                        _floorSlabs.Add(CloneFloorSlab(s));
                }
            }

            if (_floorTransverseBeams != null)
            {
                _floorTransverseBeams.Clear();
                if (dto != null && dto.FloorTransverseBeams != null)
                {
                    foreach (var b0 in dto.FloorTransverseBeams.Where(x => x != null))
                        _floorTransverseBeams.Add(CloneTransverseBeam(b0));
                }
            }

            if (_floorPointLoads != null)
            {
                _floorPointLoads.Clear();
                if (dto != null && dto.FloorPointLoads != null)
                {
                    foreach (var p0 in dto.FloorPointLoads.Where(x => x != null))
                        _floorPointLoads.Add(CloneFloorPointLoad(p0));
                }
            }

            if (_floorLineLoads != null)
            {
                _floorLineLoads.Clear();
                if (dto != null && dto.FloorLineLoads != null)
                {
                    foreach (var l0 in dto.FloorLineLoads.Where(x => x != null))
                        _floorLineLoads.Add(CloneFloorLineLoad(l0));
                }
            }

            if (_floorAreaLoads != null)
            {
                _floorAreaLoads.Clear();
                if (dto != null && dto.FloorAreaLoads != null)
                {
                    foreach (var a0 in dto.FloorAreaLoads.Where(x => x != null))
                        _floorAreaLoads.Add(CloneFloorAreaLoad(a0));
                }
            }
        }

        /// <summary>
        /// Replaces the contents of the static shared library with copies of the given sets. A null
        /// or empty input, or one holding only nulls, falls back to the library defaults.
        /// </summary>
        private static void RestoreFloorLoadSetLibrary(List<FloorLoadSet> sets)
        {
            try
            {
                var items = FloorLoadSetLibrary.Items;
                items.Clear();

                if (sets != null && sets.Count > 0)
                {
                    for (int i = 0; i < sets.Count; i++)
                    {
                        var s = sets[i];
                        if (s != null) items.Add(s.Clone());
                    }
                }

                // Runs only when nothing was added. An exception inside the loop jumps to the
                // catch and skips this step, so the library can end up partly filled and without
                // defaults.
                if (items.Count == 0)
                    FloorLoadSetLibrary.EnsureDefaults();
            }
            catch
            {
                // best-effort
            }
        }

        /// <summary>
        /// Does the same as the load-set restore, but for slab properties: clear the list, add
        /// copies of the non-null items, and fall back to defaults when the list ends up empty.
        /// </summary>
        private static void RestoreSlabPropLibrary(List<SlabProp> props)
        {
            try
            {
                ObservableCollection<SlabProp> items = SlabPropLibrary.Items;
                items.Clear();

                if (props != null && props.Count > 0)
                {
                    for (int i = 0; i < props.Count; i++)
                    {
                        SlabProp p = props[i];
                        if (p != null) items.Add(p.Clone());
                    }
                }

                if (items.Count == 0)
                    SlabPropLibrary.EnsureDefaults();
            }
            catch
            {
                // best-effort
            }
        }

        /// <summary>
        /// Keys use ordinal, case-sensitive comparison. Only readable, non-indexed instance
        /// properties are captured, public or not, and only when their type (after unwrapping
        /// Nullable) is an enum, string, bool, int, double or DateTime. A null vm gives an empty
        /// bag.
        /// </summary>
        private static Dictionary<string, JToken> CaptureVmPropertyBag(object vm)
        {
            var bag = new Dictionary<string, JToken>(StringComparer.Ordinal);

            if (vm == null) return bag;

            try
            {
                var t = vm.GetType();
                var props = t.GetProperties(
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic);

                for (int i = 0; i < props.Length; i++)
                {
                    var p = props[i];
                    if (p == null) continue;
                    if (!p.CanRead) continue;
                    if (p.GetIndexParameters().Length != 0) continue;

                    // Hopp over store runtime-objekter
                    if (typeof(System.Windows.Media.ImageSource).IsAssignableFrom(p.PropertyType)) continue;
                    if (typeof(System.Windows.Media.Imaging.BitmapSource).IsAssignableFrom(p.PropertyType)) continue;

                    // Nullable is unwrapped first, so an int? or double? property passes the same
                    // check as int or double.
                    var pt = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                    bool ok =
                        pt.IsEnum ||
                        pt == typeof(string) ||
                        pt == typeof(bool) ||
                        pt == typeof(int) ||
                        pt == typeof(double) ||
                        pt == typeof(DateTime);

                    if (!ok) continue;

                    object v = null;
                    // If a getter throws, null is recorded for that property and capture continues
                    // with the next one.
                    try { v = p.GetValue(vm, null); } catch { v = null; }

                    // A null value is stored as an explicit JSON null, so applying the bag later
                    // sets that property to null rather than skipping it.
                    bag[p.Name] = (v == null) ? JValue.CreateNull() : JToken.FromObject(v);
                }
            }
            catch
            {
            }

            return bag;
        }

        /// <summary>
        /// Each bag entry is matched to a property by exact name. Entries are skipped when the
        /// property is missing, read-only, indexed or image-typed. The capture-time type filter is
        /// not repeated, so any writable property with a matching name receives the value.
        /// </summary>
        private static void ApplyVmPropertyBag(object vm, Dictionary<string, JToken> bag)
        {
            if (vm == null || bag == null || bag.Count == 0) return;

            try
            {
                var t = vm.GetType();

                foreach (var kv in bag)
                {
                    var name = kv.Key;
                    var token = kv.Value;

                    var p = t.GetProperty(name,
                        System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.NonPublic);

                    if (p == null) continue;
                    if (!p.CanWrite) continue;
                    if (p.GetIndexParameters().Length != 0) continue;

                    if (typeof(System.Windows.Media.ImageSource).IsAssignableFrom(p.PropertyType)) continue;
                    if (typeof(System.Windows.Media.Imaging.BitmapSource).IsAssignableFrom(p.PropertyType)) continue;

                    object val = null;
                    // A null token sets the property to null. For a non-nullable value type the
                    // setter call throws, the exception is swallowed, and the property keeps its
                    // value.
                    if (token == null || token.Type == JTokenType.Null)
                    {
                        val = null;
                    }
                    else
                    {
                        var pt0 = p.PropertyType;
                        var pt = Nullable.GetUnderlyingType(pt0) ?? pt0;

                        try
                        {
                            // Enum tokens are accepted either as names, parsed case-insensitively,
                            // or as integers converted with Enum.ToObject. Either form restores
                            // the enum.
                            if (pt.IsEnum)
                            {
                                if (token.Type == JTokenType.String)
                                {
                                    var s = token.Value<string>();
                                    val = Enum.Parse(pt, s, ignoreCase: true);
                                }
                                else
                                {
                                    int iv = token.Value<int>();
                                    val = Enum.ToObject(pt, iv);
                                }
                            }
                            else
                            {
                                // Non-enum values convert to the declared type, including the
                                // Nullable wrapper.
                                val = token.ToObject(pt0);
                            }
                        }
                        catch
                        {
                            // If that conversion fails, it is retried with the unwrapped type. If
                            // both fail, the value falls back to null.
                            try { val = token.ToObject(pt); }
                            catch { val = null; }
                        }
                    }

                    // Each set is guarded on its own, so one bad value does not stop the remaining
                    // properties from being restored.
                    try { p.SetValue(vm, val, null); } catch { }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rebuilds the logo image from the LogoPath property, because image-typed properties are
        /// never captured in the bag. It returns quietly if either property is absent or the file
        /// does not exist.
        /// </summary>
        private static void TryRestoreLogoImageOnCoverVm(object vm)
        {
            if (vm == null) return;

            try
            {
                var t = vm.GetType();

                var pPath = t.GetProperty("LogoPath",
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic);

                if (pPath == null || !pPath.CanRead) return;

                var path = pPath.GetValue(vm, null) as string;
                if (string.IsNullOrWhiteSpace(path)) return;
                if (!File.Exists(path)) return;

                var pImg = t.GetProperty("LogoImage",
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic);

                if (pImg == null || !pImg.CanWrite) return;

                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterwards.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                // UriKind.Absolute makes a relative path throw here, and the catch then leaves
                // LogoImage unchanged.
                bi.UriSource = new Uri(path, UriKind.Absolute);
                bi.EndInit();
                // Freezing makes the bitmap read-only, so it can be used from threads other than
                // the one that created it.
                bi.Freeze();

                pImg.SetValue(vm, bi, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// NaN, infinity, zero, negative values and anything up to 1e-9 all become 1.0. Other
        /// values pass through, so 0 gives 1.0 and 1.35 stays 1.35.
        /// </summary>
        private static double SafeGamma(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v) || v <= 1e-9) return 1.0;
            return v;
        }

        /// <summary>
        /// Calls an instance method of this window by name, but only when it takes no parameters.
        /// If several overloads share the name, GetMethod throws an ambiguity error and nothing is
        /// called. Exceptions thrown inside the method are swallowed as well.
        /// </summary>
        private void TryInvokeNoThrow(string methodName)
        {
            if (string.IsNullOrWhiteSpace(methodName)) return;

            try
            {
                var mi = GetType().GetMethod(methodName,
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic);

                if (mi != null && mi.GetParameters().Length == 0)
                    mi.Invoke(this, null);
            }
            catch
            {
                // best-effort
            }
        }

        /// <summary>
        /// The property is tried first and the field second. If the property is missing, unreadable
        /// or its value cannot be converted, lookup falls through to a field with the same name. A
        /// null value returns null straight away.
        /// </summary>
        private double? GetDoublePropOrField(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;

            try
            {
                var pi = GetType().GetProperty(name,
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic);

                if (pi != null && pi.CanRead)
                {
                    var v = pi.GetValue(this, null);
                    if (v == null) return null;
                    if (v is double d) return d;
                    if (v is float f) return f;
                    if (v is int n) return n;

                    double parsed;
                    var s = v as string;
                    if (s != null && double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out parsed))
                        return parsed;

                    if (v is IConvertible)
                        return Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch
            {
            }

            try
            {
                var fi = GetType().GetField(name,
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic);

                if (fi != null)
                {
                    var v = fi.GetValue(this);
                    if (v == null) return null;
                    if (v is double d) return d;
                    if (v is float f) return f;
                    if (v is int n) return n;

                    if (v is IConvertible)
                        return Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Only double, double? and string targets are written. Strings use the invariant "0.###"
        /// format, so 1.23456 is stored as "1.235" and 2.0 as "2". If the property has another type
        /// or is read-only, a field of the same name is tried next.
        /// </summary>
        private void SetDoublePropOrField(string name, double value)
        {
            if (string.IsNullOrWhiteSpace(name)) return;

            try
            {
                var pi = GetType().GetProperty(name,
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic);

                if (pi != null && pi.CanWrite)
                {
                    if (pi.PropertyType == typeof(double))
                    {
                        pi.SetValue(this, value, null);
                        return;
                    }
                    if (pi.PropertyType == typeof(double?))
                    {
                        pi.SetValue(this, value, null);
                        return;
                    }
                    if (pi.PropertyType == typeof(string))
                    {
                        pi.SetValue(this, value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), null);
                        return;
                    }
                }
            }
            catch
            {
            }

            try
            {
                var fi = GetType().GetField(name,
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic);

                if (fi != null)
                {
                    if (fi.FieldType == typeof(double))
                    {
                        fi.SetValue(this, value);
                        return;
                    }
                    if (fi.FieldType == typeof(double?))
                    {
                        fi.SetValue(this, value);
                        return;
                    }
                    if (fi.FieldType == typeof(string))
                    {
                        fi.SetValue(this, value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                        return;
                    }
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Plain accessors for the cache timestamp. The BestEffort name does not add any guarding
        /// here.
        /// </summary>
        private DateTime GetUlsPerSpanCacheUtc_BestEffort()
        {
            return _ulsPerSpanCacheUtc;
        }

        private void SetUlsPerSpanCacheUtc_BestEffort(DateTime utc)
        {
            _ulsPerSpanCacheUtc = utc;
        }
        /// <summary>
        /// Each grid item becomes a cache row by reading its members through helpers that are given
        /// several alternative property names for each value. A missing span number becomes 0, and
        /// other missing values become whatever the helpers return when nothing is found.
        /// </summary>
        private List<UlsPerSpanCacheRow> GetUlsPerSpanCacheRows_BestEffort()
        {
            var rows = new List<UlsPerSpanCacheRow>();

            // Bruk eksisterende tilgang til gridets ItemsSource/rows dersom finnes.
            var src = TryGetUlsPerSpanGridItemsSource_BestEffort();
            // With no grid source this returns an empty list and leaves the cache timestamp
            // unchanged.
            if (src == null) return rows;

            try
            {
                foreach (var r in EnumerateObjects(src))
                {
                    var row = new UlsPerSpanCacheRow();

                    row.SpanIndex = ReadIntProp(r, "SpanIndex", "SpanNo", "Span", "SpanNr") ?? 0;
                    row.ProfileName = ReadStringProp(r, "ProfileName", "Profile", "ProfileText", "ProfileLabel");
                    row.CombinationName = ReadStringProp(r, "CombinationName", "Combination", "Comb", "GoverningCombination");
                    row.MEd_kNm = ReadDoubleProp(r, "MEd_kNm", "MEd", "MEd_kNm_abs", "MEdAbs_kNm");
                    row.MRd_kNm = ReadDoubleProp(r, "MRd_kNm", "MRd");
                    row.MbRd_kNm = ReadDoubleProp(r, "MbRd_kNm", "MbRd");
                    row.EtaM = ReadDoubleProp(r, "EtaM", "Eta_M", "EtaBending", "UtilM");
                    row.EtaLT = ReadDoubleProp(r, "EtaLT", "Eta_LTB", "UtilLTB", "UtilLT");
                    row.VEd_kN = ReadDoubleProp(r, "VEd_kN", "VEd");
                    row.VRd_kN = ReadDoubleProp(r, "VRd_kN", "VRd");
                    row.EtaV = ReadDoubleProp(r, "EtaV", "Eta_V", "EtaShear", "UtilV");
                    row.EtaMax = ReadDoubleProp(r, "EtaMax", "Eta", "Util", "Utilization", "GoverningUtilization", "GoverningEta", "MaxUtilization");
                    row.ResultText = ReadStringProp(r, "ResultText", "Result", "CheckText", "StatusText");
                    row.ResultToolTip = ReadStringProp(r, "ResultToolTip", "ToolTip", "StatusToolTip");
                    row.ResultState = ReadStringProp(r, "ResultState", "State", "Status", "UlsState");

                    // A row is dropped only when it has no positive span, no EtaMax, and neither a
                    // combination name nor a profile name. Any one of these keeps the row.
                    if (row.SpanIndex <= 0 && !row.EtaMax.HasValue && string.IsNullOrWhiteSpace(row.CombinationName) && string.IsNullOrWhiteSpace(row.ProfileName))
                        continue;

                    rows.Add(row);
                }
            }
            catch
            {
            }

            // The timestamp is set whenever a source existed, even if enumeration threw part-way
            // and only some rows were collected.
            _ulsPerSpanCacheUtc = DateTime.UtcNow;
            return rows;
        }
    }
}
