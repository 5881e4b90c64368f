/*
 * Partial of BeamRenderer with three parts: label helpers for nodes and axis positions, vertical
 * dragging of the load symbols drawn on the canvas, and placement of the draggable maximum-value
 * legend boxes. Each render pass first calls BeginLoadObjectRenderPass, then registers every load
 * object through AttachLoadObjectVerticalDrag. That call puts a shared LoadObjectDragInfo in each
 * element's Tag and applies any offset already stored under the object's string key. The mouse
 * handlers read that Tag, build a drag group at press time and write clamped offsets into
 * _loadObjectVerticalOffsets, which lasts across redraws and can be exported or imported as a
 * snapshot. Legend boxes are placed at an automatic band corner, moved by a per-kind manual
 * offset, then clamped inside the band.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FemBeam.CoreModel;

namespace FemBeam.Rendering
{
    /// <summary>
    /// Renders beam + supports + loads onto a WPF Canvas.
    /// </summary>
    public partial class BeamRenderer
    {
        // ------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------

        // Label hiển thị trên beam (Support 1/Support 2/Free end/Node)
        private static string MakeNodeLabel(int i, BeamResult r)
        {
            // 2 end nodes
            if (i == r.Support1Node) return "Support 1";
            // The three end-node indices are checked before NodeSupports, so an index equal to one
            // of them always gets its fixed label, even if NodeSupports also marks it as a
            // support.
            if (i == r.Support2Node) return "Support 2";
            if (i == r.FreeNode) return "Free end";

            // Nếu có interior supports, đánh số start từ 1 theo thứ tự xuất hiện
            if (r.NodeSupports != null && i < r.NodeSupports.Length)
            {
                var t = r.NodeSupports[i];
                if (t == FemBeam.CoreModel.SupportType.Pinned ||
                    t == FemBeam.CoreModel.SupportType.Fixed)
                {
                    // Support index: đếm số support node từ 0..i
                    int supIndex = 0;
                    // Counts Pinned and Fixed entries from 0 through i inclusive, so the node
                    // counts itself. Example: NodeSupports = [Pinned, None, Fixed] with i = 2
                    // gives supIndex = 2 and the label "Support 2".
                    for (int k = 0; k <= i; k++)
                    {
                        if (k < 0 || k >= r.NodeSupports.Length) continue;
                        var tk = r.NodeSupports[k];
                        if (tk == FemBeam.CoreModel.SupportType.Pinned ||
                            tk == FemBeam.CoreModel.SupportType.Fixed)
                            supIndex++;
                    }

                    // start từ 1: Support 1, Support 2, ...
                    return "Support " + supIndex.ToString(CultureInfo.InvariantCulture);
                }
            }

            // fallback
            return "Node " + (i + 1).ToString(CultureInfo.InvariantCulture);
        }

        // Format nhãn trục X ngắn gọn: absolute coordinate along the full member axis.
        // 0 -> "0"
        // L1 -> "L1"
        // L1+L2 -> "L1+L2"
        private static string FormatXLabel(double x, double L1, double L2, System.IFormatProvider fmt)
        {
            // The tolerance absorbs floating rounding, so x = L1 + 1e-12 still prints "L1". Tests
            // run in order, so with L1 = 0 the value 0 prints "0", and with L2 = 0 the value L1
            // prints "L1".
            const double eps = 1e-9;
            if (Math.Abs(x - 0.0) <= eps) return "0";
            if (Math.Abs(x - L1) <= eps) return "L1";
            if (Math.Abs(x - (L1 + L2)) <= eps) return "L1+L2";

            // Fallback for arbitrary sampling points (e.g., xq)
            return x.ToString("0.### m", fmt);
        }



        // ------------------------------------------------------------
        // Static load-object dragging
        // ------------------------------------------------------------
        // Purpose:
        // Load symbols / load labels are decorative result-layer objects. When
        // several loads are close together, the result can be hard to read.
        // The user can grab one load object and move it vertically. This does
        // not change the load or the analysis result.
        private void BeginLoadObjectRenderPass()
        {
            // Do not keep drag handlers from the previous render after the control is redrawn.
            _activeLoadObjectDragInfos.Clear();
            // Drag state points at the visuals being discarded, so it is reset too.
            // _loadObjectVerticalOffsets is left intact, so AttachLoadObjectVerticalDrag can
            // reapply the user's stored offsets to the redrawn objects.
            EndLoadObjectDrag();
        }

        /// <summary>
        /// Empties the whole offset store and moves each currently registered object back to zero.
        /// Objects not registered in this render simply lose their stored value.
        /// </summary>
        public void ResetLoadObjectOffsets()
        {
            _loadObjectVerticalOffsets.Clear();
            for (int i = 0; i < _activeLoadObjectDragInfos.Count; i++)
            {
                var info = _activeLoadObjectDragInfos[i];
                if (info != null)
                    ApplyLoadObjectTransformOffset(info, 0.0);
            }
        }

        /// <summary>
        /// Returns a new ordinal-keyed copy, not the live store. Blank keys and NaN or infinite
        /// values are dropped, and the rest are clamped to the current drag limits on the way out.
        /// </summary>
        public Dictionary<string, double> GetLoadObjectVerticalOffsetsSnapshot()
        {
            var snapshot = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var kv in _loadObjectVerticalOffsets)
            {
                if (string.IsNullOrWhiteSpace(kv.Key)) continue;
                double value = kv.Value;
                if (double.IsNaN(value) || double.IsInfinity(value)) continue;
                snapshot[kv.Key] = ClampLoadObjectOffset(value);
            }
            return snapshot;
        }

        /// <summary>
        /// Replaces the store rather than merging into it: a null argument leaves it empty. Each
        /// currently attached object is then moved to its imported offset, or to 0 when its key is
        /// absent from the snapshot.
        /// </summary>
        public void ApplyLoadObjectVerticalOffsetsSnapshot(IDictionary<string, double> offsets)
        {
            _loadObjectVerticalOffsets.Clear();
            if (offsets != null)
            {
                foreach (var kv in offsets)
                {
                    if (string.IsNullOrWhiteSpace(kv.Key)) continue;
                    double value = kv.Value;
                    if (double.IsNaN(value) || double.IsInfinity(value)) continue;
                    _loadObjectVerticalOffsets[kv.Key] = ClampLoadObjectOffset(value);
                }
            }

            for (int i = 0; i < _activeLoadObjectDragInfos.Count; i++)
            {
                var info = _activeLoadObjectDragInfos[i];
                if (info == null || string.IsNullOrWhiteSpace(info.Key)) continue;
                double offset;
                if (!_loadObjectVerticalOffsets.TryGetValue(info.Key, out offset))
                    offset = 0.0;
                ApplyLoadObjectTransformOffset(info, ClampLoadObjectOffset(offset));
            }
        }

        /// <summary>
        /// Removes one stored offset and moves back only the registered infos whose key matches
        /// ordinally and whose Transform is set.
        /// </summary>
        private void ResetLoadObjectOffset(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return;
            _loadObjectVerticalOffsets.Remove(key);
            for (int i = 0; i < _activeLoadObjectDragInfos.Count; i++)
            {
                var info = _activeLoadObjectDragInfos[i];
                if (info != null && info.Transform != null && string.Equals(info.Key, key, StringComparison.Ordinal))
                    ApplyLoadObjectTransformOffset(info, 0.0);
            }
        }

        /// <summary>
        /// Type keys match case-insensitively. Keys are gathered during the scan and removed
        /// afterwards. Only offsets of objects registered in the current render are removed; stored
        /// values for other keys stay.
        /// </summary>
        private void ResetLoadObjectOffsetsByType(string typeGroupKey)
        {
            if (string.IsNullOrWhiteSpace(typeGroupKey)) return;
            var keysToRemove = new List<string>();
            for (int i = 0; i < _activeLoadObjectDragInfos.Count; i++)
            {
                var info = _activeLoadObjectDragInfos[i];
                if (info == null) continue;
                if (string.Equals(info.TypeGroupKey, typeGroupKey, StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrWhiteSpace(info.Key)) keysToRemove.Add(info.Key);
                    ApplyLoadObjectTransformOffset(info, 0.0);
                }
            }
            for (int i = 0; i < keysToRemove.Count; i++)
                _loadObjectVerticalOffsets.Remove(keysToRemove[i]);
        }

        /// <summary>
        /// Blank input becomes "LOAD". Otherwise the value from BaseTypeKey is trimmed and
        /// upper-cased. If that helper returns blank or throws, the trimmed input is upper-cased
        /// instead, so " udl " gives "UDL".
        /// </summary>
        private string NormalizeLoadObjectTypeGroupKey(string typeGroupKey)
        {
            if (string.IsNullOrWhiteSpace(typeGroupKey)) return "LOAD";
            string normalized = typeGroupKey.Trim();
            try
            {
                // Reuse the existing renderer-local base-type helper where available.
                string fromHelper = BaseTypeKey(normalized);
                if (!string.IsNullOrWhiteSpace(fromHelper))
                    return fromHelper.Trim().ToUpperInvariant();
            }
            catch
            {
                // Keep the fallback below; this helper must never stop rendering.
            }
            return normalized.ToUpperInvariant();
        }

        /// <summary>
        /// Builds a key that stays the same across redraws: the kind, or "load" when blank, then
        /// each part after a '|'. Doubles and floats are rounded to 6 decimals and printed in
        /// invariant G17, so small float noise gives the same key. For example ("point",
        /// 2.5000000001, "P1") gives "point|2.5|P1". A null part becomes "null" and a NaN or
        /// infinite number becomes "0".
        /// </summary>
        private string MakeLoadObjectKey(string kind, params object[] parts)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(string.IsNullOrWhiteSpace(kind) ? "load" : kind.Trim());
            if (parts != null)
            {
                for (int i = 0; i < parts.Length; i++)
                {
                    sb.Append('|');
                    object p = parts[i];
                    if (p == null)
                    {
                        sb.Append("null");
                    }
                    else if (p is double)
                    {
                        double v = (double)p;
                        if (double.IsNaN(v) || double.IsInfinity(v))
                            sb.Append("0");
                        else
                            sb.Append(Math.Round(v, 6).ToString("G17", CultureInfo.InvariantCulture));
                    }
                    else if (p is float)
                    {
                        double v = (float)p;
                        if (double.IsNaN(v) || double.IsInfinity(v))
                            sb.Append("0");
                        else
                            sb.Append(Math.Round(v, 6).ToString("G17", CultureInfo.InvariantCulture));
                    }
                    else if (p is IFormattable)
                    {
                        sb.Append(((IFormattable)p).ToString(null, CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sb.Append(p.ToString().Trim());
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// A non-finite value becomes 0 before clamping. Non-finite limits fall back to ±1000, and
        /// reversed limits are swapped. Example: with limits −200..200, 350 gives 200; with limits
        /// 50..200, NaN gives 50.
        /// </summary>
        private double ClampLoadObjectOffset(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                value = 0.0;

            double min = LoadObjectDragMinOffsetPx;
            double max = LoadObjectDragMaxOffsetPx;
            if (double.IsNaN(min) || double.IsInfinity(min)) min = -1000.0;
            if (double.IsNaN(max) || double.IsInfinity(max)) max = 1000.0;
            if (min > max)
            {
                double tmp = min;
                min = max;
                max = tmp;
            }

            if (value < min) value = min;
            if (value > max) value = max;
            return value;
        }


        /// <summary>
        /// Reads the cached CurrentOffset, not the transform, so the value is the same for text and
        /// non-text elements.
        /// </summary>
        private double GetLoadObjectCurrentOffset(LoadObjectDragInfo info)
        {
            if (info == null) return 0.0;
            return info.CurrentOffset;
        }

        /// <summary>
        /// Only moves visuals; it neither clamps nor stores the value, so callers pass values
        /// already clamped. Text elements are set to their recorded base top plus the offset, so
        /// repeated calls do not add up. Example: base top 120 and offset −30 give Canvas.Top 90.
        /// </summary>
        private void ApplyLoadObjectTransformOffset(LoadObjectDragInfo info, double offset)
        {
            if (info == null) return;
            info.CurrentOffset = offset;

            // The Transforms list wins; the single Transform is used only when the list is null or
            // empty.
            if (info.Transforms != null && info.Transforms.Count > 0)
            {
                for (int i = 0; i < info.Transforms.Count; i++)
                {
                    if (info.Transforms[i] != null)
                        info.Transforms[i].Y = offset;
                }
            }
            else if (info.Transform != null)
            {
                info.Transform.Y = offset;
            }

            if (info.CanvasTopElements != null && info.CanvasTopElements.Count > 0)
            {
                for (int i = 0; i < info.CanvasTopElements.Count; i++)
                {
                    var item = info.CanvasTopElements[i];
                    if (item != null && item.Element != null)
                        Canvas.SetTop(item.Element, item.BaseCanvasTop + offset);
                }
            }
        }

        /// <summary>
        /// The one step that both saves an offset to the store and moves the visuals; every drag
        /// move goes through it for each object in the group.
        /// </summary>
        private void SetLoadObjectOffset(LoadObjectDragInfo info, double offset)
        {
            if (info == null || string.IsNullOrWhiteSpace(info.Key)) return;
            offset = ClampLoadObjectOffset(offset);
            _loadObjectVerticalOffsets[info.Key] = offset;
            ApplyLoadObjectTransformOffset(info, offset);
        }

        /// <summary>
        /// Registers several elements as one load object sharing a single info. The starting offset
        /// comes from the store, so positions survive redraws. A blank key or null element list
        /// registers nothing, and the info joins the active list only if at least one element is
        /// non-null.
        /// </summary>
        private void AttachLoadObjectVerticalDrag(string key, string typeGroupKey, IEnumerable<UIElement> elements)
        {
            if (string.IsNullOrWhiteSpace(key) || elements == null) return;

            double offset;
            if (!_loadObjectVerticalOffsets.TryGetValue(key, out offset))
                offset = 0.0;
            offset = ClampLoadObjectOffset(offset);

            var info = new LoadObjectDragInfo
            {
                Key = key,
                TypeGroupKey = NormalizeLoadObjectTypeGroupKey(typeGroupKey),
                CurrentOffset = offset
            };

            bool attachedAny = false;
            foreach (var element in elements)
            {
                if (element == null) continue;
                attachedAny = true;

                if (element is TextBlock)
                {
                    // Canvas + RenderTransform can shift text by about its own height.
                    // Text labels stay readable when repositioned by changing Canvas.Top.
                    double top = Canvas.GetTop(element);
                    // Canvas.GetTop returns NaN when Top was never set; that is treated as 0. The
                    // base value is recorded before the offset is added.
                    if (double.IsNaN(top) || double.IsInfinity(top)) top = 0.0;
                    info.CanvasTopElements.Add(new LoadObjectCanvasTopElement
                    {
                        Element = element,
                        BaseCanvasTop = top
                    });

                    Canvas.SetTop(element, top + offset);
                    // Clears any render transform so the text is not shifted a second time on top
                    // of the Canvas.Top change.
                    element.RenderTransform = null;
                }
                else
                {
                    // Each non-text element gets its own TranslateTransform. The first one is also
                    // kept in info.Transform for callers that check that single field.
                    var transform = new TranslateTransform(0.0, offset);
                    if (info.Transform == null) info.Transform = transform;
                    info.Transforms.Add(transform);
                    element.RenderTransform = transform;
                    element.RenderTransformOrigin = new Point(0.0, 0.0);
                }
                element.IsHitTestVisible = true;

                FrameworkElement fe = element as FrameworkElement;
                if (fe != null)
                {
                    fe.Cursor = Cursors.SizeNS;
                    // The shared handlers find the hit object through this Tag by way of
                    // GetLoadObjectDragInfo.
                    fe.Tag = info;
                    fe.ToolTip = "Drag vertically to separate this load symbol. Ctrl+drag moves same load type. Shift+drag moves all loads. Right-click to reset.";
                    fe.ContextMenu = BuildLoadObjectContextMenu(info);
                }

                element.MouseLeftButtonDown += LoadObject_MouseLeftButtonDown;
                element.MouseMove += LoadObject_MouseMove;
                element.MouseLeftButtonUp += LoadObject_MouseLeftButtonUp;
                element.LostMouseCapture += LoadObject_LostMouseCapture;
            }

            if (attachedAny)
                _activeLoadObjectDragInfos.Add(info);
        }

        private void AttachLoadObjectVerticalDrag(string key, IEnumerable<UIElement> elements)
        {
            // Objects registered without a type all fall into the group normalized from "LOAD", so
            // Ctrl-drag moves them together.
            AttachLoadObjectVerticalDrag(key, "LOAD", elements);
        }

        /// <summary>
        /// Each menu item closes over this object's info and marks the click handled. The third
        /// item clears every offset, not just those of this type.
        /// </summary>
        private ContextMenu BuildLoadObjectContextMenu(LoadObjectDragInfo info)
        {
            ContextMenu menu = new ContextMenu();

            MenuItem resetThis = new MenuItem { Header = "Reset this load offset" };
            resetThis.Click += (sender, e) =>
            {
                if (info != null) ResetLoadObjectOffset(info.Key);
                e.Handled = true;
            };
            menu.Items.Add(resetThis);

            MenuItem resetType = new MenuItem { Header = "Reset same load type offsets" };
            resetType.Click += (sender, e) =>
            {
                if (info != null) ResetLoadObjectOffsetsByType(info.TypeGroupKey);
                e.Handled = true;
            };
            menu.Items.Add(resetType);

            MenuItem resetAll = new MenuItem { Header = "Reset all load offsets" };
            resetAll.Click += (sender, e) =>
            {
                ResetLoadObjectOffsets();
                e.Handled = true;
            };
            menu.Items.Add(resetAll);

            return menu;
        }

        private LoadObjectDragInfo GetLoadObjectDragInfo(object sender)
        {
            FrameworkElement fe = sender as FrameworkElement;
            if (fe == null) return null;
            return fe.Tag as LoadObjectDragInfo;
        }

        /// <summary>
        /// Modifier keys are read once, at press time, in PrepareLoadObjectDragGroup, so the drag
        /// scope stays fixed for the whole drag. The start point is taken in canvas coordinates, so
        /// later moves compare like with like. A failure to capture the mouse is ignored.
        /// </summary>
        private void LoadObject_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!AllowLoadObjectVerticalDrag) return;

            LoadObjectDragInfo info = GetLoadObjectDragInfo(sender);
            if (info == null) return;

            UIElement element = sender as UIElement;
            if (element == null) return;

            _isDraggingLoadObject = true;
            _dragLoadObjectInfo = info;
            _dragLoadObjectCaptureElement = element;
            _dragLoadObjectStartMouseCanvas = e.GetPosition(_canvas);
            _dragLoadObjectStartOffset = GetLoadObjectCurrentOffset(info);
            PrepareLoadObjectDragGroup(info);

            try { element.CaptureMouse(); }
            catch { }

            FrameworkElement fe = element as FrameworkElement;
            if (fe != null) fe.Cursor = Cursors.SizeNS;
            e.Handled = true;
        }

        private void LoadObject_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDraggingLoadObject || _dragLoadObjectInfo == null) return;
            Point p = e.GetPosition(_canvas);
            // The delta is measured from the press point, not the previous move, so each object
            // goes to its own start offset plus the total delta without drift. Example: press at Y
            // = 200, move to 230, start −10 gives 20 before clamping.
            double dy = p.Y - _dragLoadObjectStartMouseCanvas.Y;
            ApplyLoadObjectDragDelta(dy);
            e.Handled = true;
        }


        /// <summary>
        /// Rebuilds the drag group from scratch each time. When both keys are held, Shift wins over
        /// Ctrl.
        /// </summary>
        private void PrepareLoadObjectDragGroup(LoadObjectDragInfo primaryInfo)
        {
            _dragLoadObjectInfos.Clear();
            _dragLoadObjectStartOffsets.Clear();
            _dragLoadObjectScope = LoadObjectDragScope.Single;

            if (primaryInfo == null)
                return;

            // Modifier behavior:
            // - normal drag  : only the clicked local load object moves
            // - Ctrl + drag  : all visible load objects of the same logical load type move
            // - Shift + drag : all visible load objects move together
            ModifierKeys mods = Keyboard.Modifiers;
            bool shiftDragAll = (mods & ModifierKeys.Shift) == ModifierKeys.Shift;
            bool ctrlDragSameType = (mods & ModifierKeys.Control) == ModifierKeys.Control;

            IEnumerable<LoadObjectDragInfo> candidates;
            if (shiftDragAll)
            {
                _dragLoadObjectScope = LoadObjectDragScope.All;
                candidates = _activeLoadObjectDragInfos;
            }
            else if (ctrlDragSameType)
            {
                _dragLoadObjectScope = LoadObjectDragScope.SameType;
                string typeKey = primaryInfo.TypeGroupKey;
                candidates = _activeLoadObjectDragInfos.Where(info =>
                    info != null &&
                    !string.IsNullOrWhiteSpace(info.TypeGroupKey) &&
                    string.Equals(info.TypeGroupKey, typeKey, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                _dragLoadObjectScope = LoadObjectDragScope.Single;
                candidates = new[] { primaryInfo };
            }

            // Keys are compared ordinally and only the first info for each key joins the group.
            // Each member's start offset is recorded so a group drag keeps their relative spacing.
            HashSet<string> seenKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var info in candidates)
            {
                if (info == null) continue;
                if (string.IsNullOrWhiteSpace(info.Key)) continue;
                if (!seenKeys.Add(info.Key)) continue;

                _dragLoadObjectInfos.Add(info);
                _dragLoadObjectStartOffsets[info.Key] = GetLoadObjectCurrentOffset(info);
            }

            // If no candidate qualified, the pressed object is used alone so the group is never
            // empty.
            if (_dragLoadObjectInfos.Count == 0)
            {
                _dragLoadObjectInfos.Add(primaryInfo);
                if (!string.IsNullOrWhiteSpace(primaryInfo.Key))
                    _dragLoadObjectStartOffsets[primaryInfo.Key] = GetLoadObjectCurrentOffset(primaryInfo);
            }
        }

        private void ApplyLoadObjectDragDelta(double dy)
        {
            // Falls back to moving just the pressed object when no group was built.
            if (_dragLoadObjectInfos.Count == 0 && _dragLoadObjectInfo != null)
            {
                SetLoadObjectOffset(_dragLoadObjectInfo, _dragLoadObjectStartOffset + dy);
                return;
            }

            for (int i = 0; i < _dragLoadObjectInfos.Count; i++)
            {
                LoadObjectDragInfo info = _dragLoadObjectInfos[i];
                if (info == null || string.IsNullOrWhiteSpace(info.Key)) continue;

                double start;
                // A member with no recorded start uses its current offset instead.
                if (!_dragLoadObjectStartOffsets.TryGetValue(info.Key, out start))
                    start = GetLoadObjectCurrentOffset(info);
                SetLoadObjectOffset(info, start + dy);
            }
        }

        private void LoadObject_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDraggingLoadObject) return;
            try
            {
                // In WPF, releasing capture raises LostMouseCapture, so EndLoadObjectDrag can run
                // twice; it only resets fields, so the second call changes nothing.
                if (_dragLoadObjectCaptureElement != null)
                    _dragLoadObjectCaptureElement.ReleaseMouseCapture();
            }
            catch { }
            EndLoadObjectDrag();
            e.Handled = true;
        }

        private void LoadObject_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // Ends the drag when capture is lost without a button release, for example when
            // another element takes the mouse.
            EndLoadObjectDrag();
        }

        /// <summary>
        /// Clears only the transient drag state; stored offsets and the positions already applied
        /// stay as they are.
        /// </summary>
        private void EndLoadObjectDrag()
        {
            _isDraggingLoadObject = false;
            _dragLoadObjectInfo = null;
            _dragLoadObjectCaptureElement = null;
            _dragLoadObjectStartOffset = 0.0;
            _dragLoadObjectScope = LoadObjectDragScope.Single;
            _dragLoadObjectInfos.Clear();
            _dragLoadObjectStartOffsets.Clear();
        }

        private string Fmt(double value)
        {
            // A negative ValueDecimals is treated as 0.
            int n = ValueDecimals;
            if (n < 0) n = 0;

            // Settings Maximum decimal places drive the analysis numeric tables.
            if (UseFixedDecimals)
                return value.ToString("F" + n.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

            // Without fixed decimals, trailing zeros are dropped. Example: with n = 3, 1.5 gives
            // "1.5" here but "1.500" in fixed mode. With n = 0 the format is just "0".
            string format = "0";
            if (n > 0) format += "." + new string('#', n);
            return value.ToString(format, CultureInfo.InvariantCulture);
        }


        // ---------------- Maximum diagram legend placement ----------------
        // Manual offsets are intentionally View-only. PlaceCornerLegendBox gives:
        // 1) automatic corner placement, 2) right-click vertical override,
        // 3) drag offset. The analysis model is not changed.
        public void ResetMaxLegendManualOffsets()
        {
            // Resets only the drag offsets; the Above/Below vertical modes keep their values.
            _shearMaxLegendManualOffset = new Vector(0, 0);
            _momentMaxLegendManualOffset = new Vector(0, 0);
        }

        public Vector GetShearMaxLegendManualOffsetSnapshot()
        {
            // Vector is a struct, so callers get a copy and cannot change the stored offset
            // through it.
            return _shearMaxLegendManualOffset;
        }

        public Vector GetMomentMaxLegendManualOffsetSnapshot()
        {
            return _momentMaxLegendManualOffset;
        }

        public void SetShearMaxLegendManualOffsetSnapshot(double x, double y)
        {
            // Non-finite components become 0 before being stored. SetMaxLegendManualOffset may
            // still zero X when vertical-only dragging is on.
            SetMaxLegendManualOffset(DiagramLegendKind.ShearMax, new Vector(NormalizeLegendOffsetComponent(x), NormalizeLegendOffsetComponent(y)));
        }

        public void SetMomentMaxLegendManualOffsetSnapshot(double x, double y)
        {
            SetMaxLegendManualOffset(DiagramLegendKind.MomentMax, new Vector(NormalizeLegendOffsetComponent(x), NormalizeLegendOffsetComponent(y)));
        }

        private static double NormalizeLegendOffsetComponent(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return 0.0;
            return value;
        }

        private MaxDiagramLegendVerticalMode GetMaxLegendVerticalMode(DiagramLegendKind kind)
        {
            if (kind == DiagramLegendKind.ShearMax) return ShearMaxLegendVerticalMode;
            if (kind == DiagramLegendKind.MomentMax) return MomentMaxLegendVerticalMode;
            // Any other kind, including None, has no override and reads as Auto.
            return MaxDiagramLegendVerticalMode.Auto;
        }

        private void SetMaxLegendVerticalMode(DiagramLegendKind kind, MaxDiagramLegendVerticalMode mode)
        {
            // Kinds other than ShearMax and MomentMax are ignored.
            if (kind == DiagramLegendKind.ShearMax) ShearMaxLegendVerticalMode = mode;
            else if (kind == DiagramLegendKind.MomentMax) MomentMaxLegendVerticalMode = mode;
        }

        private Vector GetMaxLegendManualOffset(DiagramLegendKind kind)
        {
            if (kind == DiagramLegendKind.ShearMax) return _shearMaxLegendManualOffset;
            if (kind == DiagramLegendKind.MomentMax) return _momentMaxLegendManualOffset;
            return new Vector(0, 0);
        }

        private void SetMaxLegendManualOffset(DiagramLegendKind kind, Vector offset)
        {
            // The offset parameter is a struct copy, so these fixes touch only the local value
            // before it is stored.
            if (double.IsNaN(offset.X) || double.IsInfinity(offset.X)) offset.X = 0.0;
            if (double.IsNaN(offset.Y) || double.IsInfinity(offset.Y)) offset.Y = 0.0;

            // Keep drag as a pure vertical offset when vertical-only dragging is enabled.
            if (MaxLegendDragVerticalOnly) offset.X = 0.0;
            if (kind == DiagramLegendKind.ShearMax) _shearMaxLegendManualOffset = offset;
            else if (kind == DiagramLegendKind.MomentMax) _momentMaxLegendManualOffset = offset;
        }

        private Corner ApplyMaxLegendVerticalOverride(DiagramLegendKind kind, Corner autoCorner)
        {
            MaxDiagramLegendVerticalMode mode = GetMaxLegendVerticalMode(kind);
            // An override always uses the left corners, so Above or Below drops any right-side
            // placement that Auto had chosen.
            if (mode == MaxDiagramLegendVerticalMode.Above) return Corner.TopLeft;
            if (mode == MaxDiagramLegendVerticalMode.Below) return Corner.BottomLeft;
            return autoCorner;
        }

        /// <summary>
        /// Measures the box with unlimited space to get its natural size, with 80×22 used when the
        /// measure gives nothing usable. The box is inset 6 px from the chosen corner and then kept
        /// 2 px inside the band. Example: band 0–300 wide, box 80 wide, TopRight gives x = 214. If
        /// the band is narrower than the box, Math.Max wins and x = Left + 2.
        /// </summary>
        private static Point ComputeCornerLegendAutoPosition(Border box, Rect band, Corner corner)
        {
            if (box == null) return new Point(band.Left + 6, band.Top + 6);

            box.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Size s = box.DesiredSize;
            if (double.IsNaN(s.Width) || double.IsInfinity(s.Width) || s.Width <= 0) s.Width = 80;
            if (double.IsNaN(s.Height) || double.IsInfinity(s.Height) || s.Height <= 0) s.Height = 22;

            double x = band.Left + 6;
            double y = band.Top + 6;
            if (corner == Corner.TopRight || corner == Corner.BottomRight)
                x = band.Right - s.Width - 6;
            if (corner == Corner.BottomLeft || corner == Corner.BottomRight)
                y = band.Bottom - s.Height - 6;

            x = Math.Max(band.Left + 2, Math.Min(x, band.Right - s.Width - 2));
            y = Math.Max(band.Top + 2, Math.Min(y, band.Bottom - s.Height - 2));
            return new Point(x, y);
        }

        private void PlaceCornerLegendBox(Border box, CornerLegendPlacement placement)
        {
            if (box == null || placement == null) return;

            // Final position is the auto corner position plus the manual offset, then clamped.
            Corner effectiveCorner = ApplyMaxLegendVerticalOverride(placement.Kind, placement.AutoCorner);
            Point auto = ComputeCornerLegendAutoPosition(box, placement.Band, effectiveCorner);
            Vector offset = GetMaxLegendManualOffset(placement.Kind);
            if (MaxLegendDragVerticalOnly) offset.X = 0.0;

            double x = auto.X + offset.X;
            double y = auto.Y + offset.Y;

            // The box is measured again here because the clamp below needs its size.
            box.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Size s = box.DesiredSize;
            if (double.IsNaN(s.Width) || double.IsInfinity(s.Width) || s.Width <= 0) s.Width = 80;
            if (double.IsNaN(s.Height) || double.IsInfinity(s.Height) || s.Height <= 0) s.Height = 22;

            // Keep dragging/clamping within the placement's band.
            x = Math.Max(placement.Band.Left + 2, Math.Min(x, placement.Band.Right - s.Width - 2));
            y = Math.Max(placement.Band.Top + 2, Math.Min(y, placement.Band.Bottom - s.Height - 2));

            Canvas.SetLeft(box, x);
            Canvas.SetTop(box, y);
        }

        private void AddCornerLegend(string text, Rect band, Corner corner, Brush textBrush, DiagramLegendKind legendKind = DiagramLegendKind.None)
        {
            if (string.IsNullOrWhiteSpace(text)) return;

            // Only legends with a kind other than None can be dragged. They are hit-testable and
            // sit above other legends (z-index 900 against 500). The inner TextBlock is not
            // hit-testable, so presses land on the Border that carries the handlers.
            bool draggable = legendKind != DiagramLegendKind.None;
            var tb = new TextBlock
            {
                Text = text,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = textBrush ?? Brushes.Black,
                TextWrapping = TextWrapping.NoWrap,
                IsHitTestVisible = false
            };

            var box = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(230, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(80, 0, 0, 0)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 3, 6, 3),
                Child = tb,
                IsHitTestVisible = draggable,
                SnapsToDevicePixels = true,
                Cursor = draggable ? Cursors.SizeAll : Cursors.Arrow
            };
            Panel.SetZIndex(box, draggable ? 900 : 500);

            var placement = new CornerLegendPlacement
            {
                Kind = legendKind,
                Band = band,
                AutoCorner = corner
            };

            // Wiring happens before the first placement; the placement object put in the Tag lets
            // later handlers place the box again in the same band.
            if (draggable)
                AttachMaxLegendInteractions(box, placement);

            PlaceCornerLegendBox(box, placement);
            _canvas.Children.Add(box);
        }

        /// <summary>
        /// The Tag carries the placement, so the shared MaxLegend handlers can find the kind, band
        /// and corner from the sender. Nothing is attached when either argument is null.
        /// </summary>
        private void AttachMaxLegendInteractions(Border box, CornerLegendPlacement placement)
        {
            if (box == null || placement == null) return;

            box.Tag = placement;
            box.ToolTip = "Drag to move this Max label. Right-click for Auto / Above / Below.";
            box.MouseLeftButtonDown += MaxLegend_MouseLeftButtonDown;
            box.MouseMove += MaxLegend_MouseMove;
            box.MouseLeftButtonUp += MaxLegend_MouseLeftButtonUp;
            box.LostMouseCapture += MaxLegend_LostMouseCapture;
            box.ContextMenu = BuildMaxLegendContextMenu(box, placement);
        }

    }
}
