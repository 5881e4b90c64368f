/*
 * Pushes display settings from the window's controls onto renderer objects by property name, and
 * marks beam-sketch supports as elastic from spring values read off support inputs by reflection.
 * It also places overlay elements on OverlayCanvas (an analysis caption, a fixed top information
 * text, a collapse button and the sketch overlay panel) and handles wheel zoom and middle-button
 * panning on PlotCanvas. Lookups by name sit inside try/catch or null checks, so a missing control
 * or member leaves the renderer's current value in place. Collapse toggling positions the button
 * before the information text, because the text's collapsed-state anchor is the button's canvas
 * position.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FemBeam.CoreModel;
using FemBeam.Rendering;

namespace FemBeam
{
    /// <summary>
    /// MainWindow partial: display options, overlay helpers, top information placement and plot-view input.
    /// </summary>
    public partial class MainWindow
    {
        #region NEW display-option and overlay helpers

        /// <summary>
        /// Takes the renderer as an object so the same settings can go to any renderer passed in.
        /// An absent checkbox maps to false, and the decimals and grid-step text boxes pass null
        /// text with 2 and 0.5 as their defaults.
        /// </summary>
        private void ApplyDisplaySettingsToRenderer(object renderer)
        {
            if (renderer == null) return;

            // Computed once so all three alias properties below receive the same value.
            bool labelsEnabled = ShouldShowBeamSectionLabels();

            // GetValueOrDefault turns an indeterminate (null) IsChecked into false.
            TrySetRendererPropOn(
                renderer,
                "ShowSectionLines",
                SectionLinesCheck != null
                    ? SectionLinesCheck.IsChecked.GetValueOrDefault()
                    : false);

            TrySetRendererPropOn(
                renderer,
                "ShowSectionLabels",
                SectionLabelsCheck != null
                    ? SectionLabelsCheck.IsChecked.GetValueOrDefault()
                    : false);

            TrySetRendererPropOn(renderer, "ShowSectionLabelUnits", ShouldShowSectionLabelUnits());
            TrySetRendererPropOn(
                renderer,
                "UseFixedDecimals",
                FixedDecimalsCheck != null
                    ? FixedDecimalsCheck.IsChecked.GetValueOrDefault()
                    : false);
            TrySetRendererPropOn(renderer, "ValueDecimals", ParseIntOrDefault(DecimalsTextBox != null ? DecimalsTextBox.Text : null, 2));
            TrySetRendererPropOn(renderer, "SectionGridStepMeters", ParseDoubleOrDefault(GridStepTextBox != null ? GridStepTextBox.Text : null, 0.5));

            // Aliases for beam-sketch label props.
            TrySetRendererPropOn(renderer, "ShowBeamSectionLabels", labelsEnabled);
            TrySetRendererPropOn(renderer, "ShowSpanProfileLabels", labelsEnabled);
            TrySetRendererPropOn(renderer, "ShowProfileLabels", labelsEnabled);
        }


        /// <summary>
        /// Sends the same display settings to the beam sketch renderer held in _beamRenderer.
        /// </summary>
        private void ApplyBeamSketchRendererSettingsFromUI()
        {
            ApplyDisplaySettingsToRenderer(_beamRenderer);
        }
        /// <summary>
        /// Commits the cell first so its pending value reaches the row, then commits the row so the
        /// bound item holds the edited value. Passing a blank name does nothing.
        /// </summary>
        private void CommitOptionalDataGridEditsForRendering(string gridName)
        {
            if (string.IsNullOrWhiteSpace(gridName)) return;

            try
            {
                // FindName resolves the XAML name; a missing element or one that is not a DataGrid
                // ends the method quietly.
                DataGrid grid = this.FindName(gridName) as DataGrid;
                if (grid == null) return;

                // Ensure IN-PLACE EDITED values are committed before the renderer reads ItemsSource.
                grid.CommitEdit(DataGridEditingUnit.Cell, true);
                grid.CommitEdit(DataGridEditingUnit.Row, true);
            }
            catch
            {
                // Rendering must not fail because an optional grid is missing or a cell is mid-edit.
            }
        }

        /// <summary>
        /// Rejects NaN, either infinity, zero and negatives; for example 0.0 gives false and 1500.0
        /// gives true.
        /// </summary>
        private static bool IsFinitePositiveForSupportRendering(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0.0;
        }

        /// <summary>
        /// Tries each name in order, property before field, public or non-public instance members.
        /// The first member found ends the search even if its value is null, so later names are not
        /// tried. Null is also returned when nothing matches or reflection throws, for example on
        /// an ambiguous property name.
        /// </summary>
        private static object ReadOptionalInstanceMember(object source, params string[] memberNames)
        {
            if (source == null || memberNames == null) return null;

            try
            {
                BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic;
                Type type = source.GetType();

                for (int i = 0; i < memberNames.Length; i++)
                {
                    string memberName = memberNames[i];
                    // Blank entries in the name list are skipped rather than looked up.
                    if (string.IsNullOrWhiteSpace(memberName)) continue;

                    // A property that exists but cannot be read falls through to a field lookup
                    // with the same name.
                    PropertyInfo property = type.GetProperty(memberName, flags);
                    if (property != null && property.CanRead)
                        return property.GetValue(source, null);

                    FieldInfo field = type.GetField(memberName, flags);
                    if (field != null)
                        return field.GetValue(source);
                }
            }
            catch
            {
                // Optional property; do not allow its absence to break model replacement/rendering.
            }

            return null;
        }

        /// <summary>
        /// A boxed bool is returned directly; anything else is turned into text and parsed with
        /// bool.TryParse, which accepts only "true" or "false" in any case. An int 1 becomes "1",
        /// fails to parse, and yields the fallback.
        /// </summary>
        private static bool ReadOptionalBoolInstanceMember(object source, bool fallback, params string[] memberNames)
        {
            object value = ReadOptionalInstanceMember(source, memberNames);
            if (value == null) return fallback;

            try
            {
                if (value is bool) return (bool)value;

                bool parsed;
                if (bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out parsed))
                    return parsed;
            }
            catch
            {
            }

            return fallback;
        }

        /// <summary>
        /// Common numeric types are unboxed and widened to double. Any other value is turned into
        /// text and parsed, first with the invariant culture and then with the current one. Under a
        /// culture using a comma as the decimal mark, "2,5" fails the invariant parse (Float style
        /// has no thousands separator) and then parses as 2.5.
        /// </summary>
        private static double ReadOptionalDoubleInstanceMember(object source, double fallback, params string[] memberNames)
        {
            object value = ReadOptionalInstanceMember(source, memberNames);
            if (value == null) return fallback;

            try
            {
                if (value is double) return (double)value;
                if (value is float) return (float)value;
                if (value is int) return (int)value;
                if (value is long) return (long)value;
                if (value is decimal) return (double)(decimal)value;

                string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    double parsed;
                    if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                        return parsed;
                    if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed))
                        return parsed;
                }
            }
            catch
            {
            }

            return fallback;
        }

        /// <summary>
        /// Resets the target to non-elastic with zero springs before anything else, so values from
        /// an earlier pass do not survive when the source is null, the support type is None, or the
        /// source is not flagged elastic.
        /// </summary>
        private static void ApplyElasticSupportRenderingData(Rendering.BeamRenderer.SketchSupport target, SupportInput source)
        {
            if (target == null) return;

            target.IsElastic = false;
            target.Kz = 0.0;
            target.Kr = 0.0;

            if (source == null || target.Type == FemBeam.CoreModel.SupportType.None)
                return;

            // Either member name may carry the flag; a missing flag counts as not elastic.
            bool elastic = ReadOptionalBoolInstanceMember(source, false,
                "IsElastic",
                "Elastic");

            if (!elastic)
                return;

            // Each list is searched in order and the first member found supplies the stiffness,
            // with 0.0 when none is found or the value will not convert.
            double kz = ReadOptionalDoubleInstanceMember(source, 0.0,
                "Kz",
                "Kz_kNpm",
                "KzSpringStiffness",
                "VerticalSpringStiffness",
                "VerticalSpringStiffness_kNpm",
                "VerticalTranslationStiffness",
                "VerticalTranslationStiffness_kNpm");

            double kr = ReadOptionalDoubleInstanceMember(source, 0.0,
                "Kr",
                "Kr_kNmPerRad",
                "KrSpringStiffness",
                "RotationalSpringStiffness",
                "RotationalSpringStiffness_kNmPerRad",
                "RotationalStiffness",
                "RotationalStiffness_kNmPerRad");

            // Only a finite positive stiffness replaces the zero set above.
            if (IsFinitePositiveForSupportRendering(kz))
                target.Kz = kz;

            // A rotational spring is kept only on a pinned support that is not interior; every
            // other case keeps Kr at zero.
            if (target.Type == FemBeam.CoreModel.SupportType.Pinned && !target.IsInterior && IsFinitePositiveForSupportRendering(kr))
                target.Kr = kr;

            // Recomputed from the springs actually kept. For example, a source flagged elastic
            // with Kz 0 and Kr 5000 on an interior pinned support drops Kr and ends up
            // non-elastic.
            target.IsElastic = IsFinitePositiveForSupportRendering(target.Kz) || IsFinitePositiveForSupportRendering(target.Kr);
        }

        /// <summary>
        /// Falls back in stages: ActualHeight (0 before the first layout pass), then an explicit
        /// Height, then the height measured with unlimited space, then the fallback. A value that
        /// is NaN, infinite or not above 1 at any stage moves on to the next.
        /// </summary>
        private double GetFrameworkElementHeightForPlacement(FrameworkElement element, double fallback)
        {
            if (element == null)
                return fallback;

            double height = element.ActualHeight;
            if (double.IsNaN(height) || double.IsInfinity(height) || height <= 1.0)
            {
                if (!double.IsNaN(element.Height) && !double.IsInfinity(element.Height) && element.Height > 1.0)
                    height = element.Height;
            }

            if (double.IsNaN(height) || double.IsInfinity(height) || height <= 1.0)
            {
                try
                {
                    // Measuring with infinite space yields the element's unconstrained desired
                    // size without waiting for layout.
                    element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    height = element.DesiredSize.Height;
                }
                catch
                {
                    height = fallback;
                }
            }

            if (double.IsNaN(height) || double.IsInfinity(height) || height <= 1.0)
                height = fallback;

            return height;
        }

        /// <summary>
        /// Same staged fallback as the height helper, using ActualWidth, Width, then the measured
        /// DesiredSize.Width.
        /// </summary>
        private double GetFrameworkElementWidthForPlacement(FrameworkElement element, double fallback)
        {
            if (element == null)
                return fallback;

            double width = element.ActualWidth;
            if (double.IsNaN(width) || double.IsInfinity(width) || width <= 1.0)
            {
                if (!double.IsNaN(element.Width) && !double.IsInfinity(element.Width) && element.Width > 1.0)
                    width = element.Width;
            }

            if (double.IsNaN(width) || double.IsInfinity(width) || width <= 1.0)
            {
                try
                {
                    element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    width = element.DesiredSize.Width;
                }
                catch
                {
                    width = fallback;
                }
            }

            if (double.IsNaN(width) || double.IsInfinity(width) || width <= 1.0)
                width = fallback;

            return width;
        }

        /// <summary>
        /// Sets the renderer property only when TryParseOptionalRendererDouble succeeds, so
        /// unparsable text leaves the current renderer value unchanged.
        /// </summary>
        private void TrySetRendererDoublePropFromOptionalTextBox(string rendererPropName, string textBoxName)
        {
            if (_renderer == null || string.IsNullOrWhiteSpace(rendererPropName) || string.IsNullOrWhiteSpace(textBoxName))
                return;

            TextBox textBox = this.FindName(textBoxName) as TextBox;
            if (textBox == null)
                return;

            double value;
            if (TryParseOptionalRendererDouble(textBox.Text, out value))
                TrySetRendererProp(rendererPropName, value);
        }

        /// <summary>
        /// Clamps the parsed number to 0–255 and rounds before casting to byte: a parsed 300
        /// becomes 255, -4 becomes 0 and 127.6 becomes 128. Math.Round rounds halves to even, so
        /// 126.5 gives 126.
        /// </summary>
        private void TrySetRendererBytePropFromOptionalTextBox(string rendererPropName, string textBoxName)
        {
            if (_renderer == null || string.IsNullOrWhiteSpace(rendererPropName) || string.IsNullOrWhiteSpace(textBoxName))
                return;

            TextBox textBox = this.FindName(textBoxName) as TextBox;
            if (textBox == null)
                return;

            double value;
            if (!TryParseOptionalRendererDouble(textBox.Text, out value))
                return;

            if (value < 0.0) value = 0.0;
            if (value > 255.0) value = 255.0;
            TrySetRendererProp(rendererPropName, (byte)Math.Round(value));
        }

        /// <summary>
        /// Comparing with true maps both unchecked and indeterminate states to false.
        /// </summary>
        private void TrySetRendererBoolPropFromOptionalCheckBox(string rendererPropName, string checkBoxName)
        {
            if (_renderer == null || string.IsNullOrWhiteSpace(rendererPropName) || string.IsNullOrWhiteSpace(checkBoxName))
                return;

            CheckBox checkBox = this.FindName(checkBoxName) as CheckBox;
            if (checkBox == null)
                return;

            TrySetRendererProp(rendererPropName, checkBox.IsChecked == true);
        }

        /// <summary>
        /// Works with either a selected item or typed text.
        /// </summary>
        private void TrySetRendererEnumPropFromOptionalComboBox(string rendererPropName, string comboBoxName)
        {
            if (_renderer == null || string.IsNullOrWhiteSpace(rendererPropName) || string.IsNullOrWhiteSpace(comboBoxName))
                return;

            ComboBox comboBox = this.FindName(comboBoxName) as ComboBox;
            if (comboBox == null)
                return;

            // SelectedItem wins over the typed Text.
            object selected = comboBox.SelectedItem != null ? comboBox.SelectedItem : comboBox.Text;
            string text = selected == null ? null : selected.ToString();
            if (string.IsNullOrWhiteSpace(text))
                return;

            // Keeps only the text after the last colon. A ComboBoxItem's ToString is its type
            // name, a colon and its content, so "System.Windows.Controls.ComboBoxItem: Fixed"
            // reduces to "Fixed". A trailing colon, as in "Mode:", leaves the whole text in place.
            int colonIndex = text.LastIndexOf(':');
            if (colonIndex >= 0 && colonIndex + 1 < text.Length)
                text = text.Substring(colonIndex + 1);

            text = text.Trim();

            try
            {
                // Looks up public instance properties only and requires a writable enum property.
                // Enum.Parse is case-insensitive, and an unknown name throws into the catch below,
                // leaving the property unchanged.
                PropertyInfo property = _renderer.GetType().GetProperty(rendererPropName);
                if (property == null || !property.CanWrite || !property.PropertyType.IsEnum)
                    return;

                object enumValue = Enum.Parse(property.PropertyType, text, true);
                property.SetValue(_renderer, enumValue, null);
            }
            catch
            {
                // Optional UI binding; partial branches may use only a subset of display controls.
            }
        }

        /// <summary>
        /// Where two controls map to the same renderer property, they are applied in order, so when
        /// both exist the later one in each pair wins.
        /// </summary>
        private void ApplyOptionalDiagramRendererSettingsFromUI()
        {
            if (_renderer == null)
                return;

            TrySetRendererBoolPropFromOptionalCheckBox("PositiveShearBelow", "PositiveShearBelowCheck");
            TrySetRendererBoolPropFromOptionalCheckBox("FillShearMomentDiagrams", "FillShearMomentDiagramsCheck");

            TrySetRendererBoolPropFromOptionalCheckBox("AllowMaxLegendDrag", "AllowMaxLegendDragCheck");
            TrySetRendererBoolPropFromOptionalCheckBox("MaxLegendDragVerticalOnly", "MaxLegendDragVerticalOnlyCheck");

            // Support both named presentation checkboxes in the current Shear/Moment settings strip.
            TrySetRendererBoolPropFromOptionalCheckBox("AllowLoadObjectVerticalDrag", "AllowLoadObjectVerticalDragCheck");
            // Runs after the AllowLoadObjectVerticalDragCheck line, so this checkbox decides the
            // value when both are present.
            TrySetRendererBoolPropFromOptionalCheckBox("AllowLoadObjectVerticalDrag", "AllowLoadSymbolVerticalDragCheck");

            TrySetRendererDoublePropFromOptionalTextBox("ShearMomentDiagramFillOpacity", "ShearMomentDiagramFillOpacityTextBox");
            TrySetRendererDoublePropFromOptionalTextBox("ShearSectionLabelRightOffsetPx", "ShearSectionLabelRightOffsetTextBox");
            TrySetRendererDoublePropFromOptionalTextBox("ShearSectionLabelVerticalGapPx", "ShearSectionLabelGapTextBox");
            TrySetRendererDoublePropFromOptionalTextBox("ShearSectionJumpLabelStaggerPx", "ShearSectionJumpLabelStaggerTextBox");
            TrySetRendererDoublePropFromOptionalTextBox("LoadObjectDragMinOffsetPx", "LoadObjectDragMinOffsetTextBox");
            TrySetRendererDoublePropFromOptionalTextBox("LoadObjectDragMaxOffsetPx", "LoadObjectDragMaxOffsetTextBox");

            // Support both named load-symbol layout controls.
            TrySetRendererDoublePropFromOptionalTextBox("LoadSymbolBaseGapPx", "LoadSymbolBaseGapTextBox");
            // When both text boxes exist and parse, LoadBaseGapTextBox overrides
            // LoadSymbolBaseGapTextBox; the same holds for the lane pairs below.
            TrySetRendererDoublePropFromOptionalTextBox("LoadSymbolBaseGapPx", "LoadBaseGapTextBox");
            TrySetRendererDoublePropFromOptionalTextBox("FirstLaneOffsetPx", "LoadFirstLaneOffsetTextBox");
            TrySetRendererDoublePropFromOptionalTextBox("FirstLaneOffsetPx", "FirstLaneOffsetTextBox");
            TrySetRendererDoublePropFromOptionalTextBox("PiledLaneSpacingPx", "LoadLaneSpacingTextBox");
            TrySetRendererDoublePropFromOptionalTextBox("PiledLaneSpacingPx", "PiledLaneSpacingTextBox");
            TrySetRendererDoublePropFromOptionalTextBox("PointLoadStackSpacingPx", "PointLoadStackSpacingTextBox");
            TrySetRendererDoublePropFromOptionalTextBox("LoadSymbolLabelGapPx", "LoadSymbolLabelGapTextBox");

            // These alpha values pass through the byte helper, so they are clamped to 0–255 and
            // rounded.
            TrySetRendererBytePropFromOptionalTextBox("DiagramLabelFillAlpha", "DiagramLabelFillAlphaTextBox");
            TrySetRendererBytePropFromOptionalTextBox("HoverDiagramLabelFillAlpha", "HoverDiagramLabelFillAlphaTextBox");

            TrySetRendererEnumPropFromOptionalComboBox("ShearMaxLegendVerticalMode", "ShearMaxLegendModeComboBox");
            TrySetRendererEnumPropFromOptionalComboBox("MomentMaxLegendVerticalMode", "MomentMaxLegendModeComboBox");
        }

        private void UpdateActiveAnalysisViewInfoText()
        {
            try
            {
                EnsureAnalysisViewCaptionHost();
            }
            catch
            {
                // Optional UI polish; never break rendering or active-view switching.
            }
        }

        /// <summary>
        /// In envelope mode the caption is taken off the canvas and nothing else happens. Otherwise
        /// it is created once, added if absent, given fresh text and pinned 8 px from the canvas's
        /// bottom-left corner.
        /// </summary>
        private void EnsureAnalysisViewCaptionHost()
        {
            if (OverlayCanvas == null)
                return;

            if (_showEnvelope)
            {
                try
                {
                    if (_analysisViewCaptionHost != null && OverlayCanvas.Children.Contains(_analysisViewCaptionHost))
                        OverlayCanvas.Children.Remove(_analysisViewCaptionHost);
                }
                catch
                {
                }

                return;
            }

            if (_analysisViewCaptionHost == null)
            {
                _analysisViewCaptionHost = new TextBlock();
                _analysisViewCaptionHost.FontFamily = new FontFamily("Segoe UI");
                _analysisViewCaptionHost.FontSize = 12.0;
                _analysisViewCaptionHost.FontWeight = FontWeights.SemiBold;
                _analysisViewCaptionHost.Foreground = System.Windows.Media.Brushes.DarkSlateGray;
                _analysisViewCaptionHost.Background = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255));
                _analysisViewCaptionHost.Padding = new Thickness(6.0, 3.0, 6.0, 3.0);
                // Hit testing is off so mouse input on the caption reaches the plot underneath.
                _analysisViewCaptionHost.IsHitTestVisible = false;
                _analysisViewCaptionHost.SnapsToDevicePixels = true;
                // Z-index 6000 draws the caption above the fixed top information text, which uses
                // 5000.
                Canvas.SetZIndex(_analysisViewCaptionHost, 6000);
            }

            if (!OverlayCanvas.Children.Contains(_analysisViewCaptionHost))
                OverlayCanvas.Children.Add(_analysisViewCaptionHost);

            _analysisViewCaptionHost.Text = BuildAnalysisViewCaption();
            Canvas.SetLeft(_analysisViewCaptionHost, 8.0);
            Canvas.SetBottom(_analysisViewCaptionHost, 8.0);
        }

        /// <summary>
        /// Checks the cases in priority order: envelope, then combination mode, then the active
        /// case key. An exception yields an empty caption instead of propagating.
        /// </summary>
        private string BuildAnalysisViewCaption()
        {
            try
            {
                if (_showEnvelope)
                    return "View: Envelope";

                if (_activeMode == AnalysisMode.Combination)
                {
                    // Uses the active combination's name, then the combo box selection's name, and
                    // shows "(none)" when both are blank.
                    string name = (_activeCombination != null) ? _activeCombination.Name : null;
                    if (string.IsNullOrWhiteSpace(name) && AnalysisCombCombo != null)
                    {
                        LoadCombination selected = AnalysisCombCombo.SelectedItem as LoadCombination;
                        name = (selected != null) ? selected.Name : null;
                    }

                    return "Combination: " + (string.IsNullOrWhiteSpace(name) ? "(none)" : name);
                }

                string key = _activeCaseKey;
                // A blank key or "All" in any letter case is shown as all loads.
                if (string.IsNullOrWhiteSpace(key) || string.Equals(key, "All", StringComparison.OrdinalIgnoreCase))
                    return "Case: All loads";

                return "Case: " + key;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Needs both the renderer and the overlay canvas. The host is built once, starts
        /// Collapsed, and is handed to the renderer by property name before being placed.
        /// </summary>
        private void EnsureFixedTopInfoHost()
        {
            if (_renderer == null || OverlayCanvas == null)
                return;

            if (_fixedTopInfoHost == null)
            {
                _fixedTopInfoHost = new TextBlock();
                _fixedTopInfoHost.FontFamily = new FontFamily("Consolas");
                _fixedTopInfoHost.FontSize = 11.0;
                _fixedTopInfoHost.Background = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255));
                _fixedTopInfoHost.Padding = new Thickness(4.0);
                _fixedTopInfoHost.TextWrapping = TextWrapping.Wrap;
                _fixedTopInfoHost.Visibility = Visibility.Collapsed;
                _fixedTopInfoHost.IsHitTestVisible = false;
                _fixedTopInfoHost.SnapsToDevicePixels = true;
                Canvas.SetZIndex(_fixedTopInfoHost, 5000);
            }

            if (!OverlayCanvas.Children.Contains(_fixedTopInfoHost))
                OverlayCanvas.Children.Add(_fixedTopInfoHost);

            // The host is set before UseFixedTopInfoHost is switched on.
            TrySetRendererProp("FixedTopInfoHost", _fixedTopInfoHost);
            TrySetRendererProp("UseFixedTopInfoHost", true);
            PositionFixedTopInfoBelowDisplay();
        }

        /// <summary>
        /// Anchors the information text below the display-options area. The gap and horizontal
        /// offset come from an optional member default and may be overridden by a text box, with
        /// NaN or infinity reset to 8 and 40.
        /// </summary>
        private void PositionFixedTopInfoBelowDisplay()
        {
            if (_renderer == null || OverlayCanvas == null || _fixedTopInfoHost == null)
                return;

            double gapPx = ReadOptionalDoubleMember("TopSummaryBelowDisplayGapPx", 8.0);
            gapPx = ReadOptionalDoubleTextBox("TopSummaryBelowDisplayGapTextBox", gapPx);

            double rightOffsetPx = ReadOptionalDoubleMember("TopSummaryDisplayLeftOffsetPx", 40.0);
            rightOffsetPx = ReadOptionalDoubleTextBox("TopSummaryDisplayLeftOffsetTextBox", rightOffsetPx);

            if (double.IsNaN(gapPx) || double.IsInfinity(gapPx)) gapPx = 8.0;
            if (double.IsNaN(rightOffsetPx) || double.IsInfinity(rightOffsetPx)) rightOffsetPx = 40.0;

            // Use the visible display wrapper as the anchor.
            double leftPx = 8.0;
            double topPx = 6.0;
            double anchorHeightPx = 23.0;

            // The expanded, visible panel supplies the anchor position and height. When it is
            // collapsed and the button exists, the button is the anchor. The panel is used without
            // the visibility test only when no button exists.
            if (!_displayOptionsCollapsed && SketchOverlayPanel != null && SketchOverlayPanel.Visibility != Visibility.Collapsed)
            {
                double panelLeft = Canvas.GetLeft(SketchOverlayPanel);
                double panelTop = Canvas.GetTop(SketchOverlayPanel);
                if (!double.IsNaN(panelLeft) && !double.IsInfinity(panelLeft)) leftPx = panelLeft;
                if (!double.IsNaN(panelTop) && !double.IsInfinity(panelTop)) topPx = panelTop;

                double panelHeight = GetFrameworkElementHeightForPlacement(SketchOverlayPanel, 140.0);
                anchorHeightPx = panelHeight;
            }
            else if (_displayOptionsCollapseButton != null)
            {
                // When collapsed, put the analysis text just beside/below the restore button.
                double buttonLeft = Canvas.GetLeft(_displayOptionsCollapseButton);
                double buttonTop = Canvas.GetTop(_displayOptionsCollapseButton);
                if (!double.IsNaN(buttonLeft) && !double.IsInfinity(buttonLeft)) leftPx = buttonLeft;
                else if (SketchOverlayPanel != null)
                {
                    double panelLeft = Canvas.GetLeft(SketchOverlayPanel);
                    if (!double.IsNaN(panelLeft) && !double.IsInfinity(panelLeft)) leftPx = panelLeft + 8.0;
                }
                if (!double.IsNaN(buttonTop) && !double.IsInfinity(buttonTop)) topPx = buttonTop;
                anchorHeightPx = GetFrameworkElementHeightForPlacement(_displayOptionsCollapseButton, 23.0);
            }
            else if (SketchOverlayPanel != null)
            {
                double panelLeft = Canvas.GetLeft(SketchOverlayPanel);
                double panelTop = Canvas.GetTop(SketchOverlayPanel);
                if (!double.IsNaN(panelLeft) && !double.IsInfinity(panelLeft)) leftPx = panelLeft;
                if (!double.IsNaN(panelTop) && !double.IsInfinity(panelTop)) topPx = panelTop;
                anchorHeightPx = GetFrameworkElementHeightForPlacement(SketchOverlayPanel, 140.0);
            }

            // With the panel at (10, 10), height 140, gap 8 and offset 40, the text goes to (50,
            // 158) before clamping.
            double xPx = leftPx + rightOffsetPx;
            double yPx = topPx + anchorHeightPx + gapPx;

            double canvasWidth = OverlayCanvas.ActualWidth;
            double canvasHeight = OverlayCanvas.ActualHeight;
            // Before the canvas is laid out its size is 0, so 1000 stands in for both dimensions
            // to keep the clamping meaningful.
            if (double.IsNaN(canvasWidth) || double.IsInfinity(canvasWidth) || canvasWidth <= 1.0) canvasWidth = 1000.0;
            if (double.IsNaN(canvasHeight) || double.IsInfinity(canvasHeight) || canvasHeight <= 1.0) canvasHeight = 1000.0;

            // Keep the analysis top text inside the drawing area.
            double textWidthPx = GetFrameworkElementWidthForPlacement(_fixedTopInfoHost, 350.0);
            double textHeightPx = GetFrameworkElementHeightForPlacement(_fixedTopInfoHost, 24.0);
            // Math.Max keeps each upper bound at 2 or more. On a canvas narrower than the text,
            // the text is pinned at 2 px instead of getting an inverted range.
            xPx = ClampDouble(xPx, 2.0, Math.Max(2.0, canvasWidth - textWidthPx - 4.0));
            yPx = ClampDouble(yPx, 2.0, Math.Max(2.0, canvasHeight - textHeightPx - 4.0));

            // Lets the wrapping text run up to 8 px from the canvas's right edge, but never
            // narrower than 120; for example, a 1000 px canvas with x = 50 gives 942.
            _fixedTopInfoHost.MaxWidth = Math.Max(120.0, canvasWidth - xPx - 8.0);
            Canvas.SetLeft(_fixedTopInfoHost, xPx);
            Canvas.SetTop(_fixedTopInfoHost, yPx);

            // The final coordinates are also passed to the renderer, together with a flag telling
            // it the position comes from outside.
            TrySetRendererProp("FixedTopInfoUseExternalPosition", true);
            TrySetRendererProp("FixedTopInfoLeftPx", xPx);
            TrySetRendererProp("FixedTopInfoTopPx", yPx);
        }

        /// <summary>
        /// The click handler is attached only when the button is created, so repeated calls do not
        /// stack handlers. Each call re-adds the button if it has left the canvas and reapplies the
        /// current collapsed state.
        /// </summary>
        private void EnsureDisplayOptionsCollapseButton()
        {
            if (OverlayCanvas == null)
                return;

            if (_displayOptionsCollapseButton == null)
            {
                _displayOptionsCollapseButton = new Button();
                _displayOptionsCollapseButton.FontSize = 11.0;
                _displayOptionsCollapseButton.Padding = new Thickness(6.0, 2.0, 6.0, 2.0);
                _displayOptionsCollapseButton.MinWidth = 24.0;
                _displayOptionsCollapseButton.Height = 23.0;
                _displayOptionsCollapseButton.Background = System.Windows.Media.Brushes.WhiteSmoke;
                _displayOptionsCollapseButton.BorderBrush = System.Windows.Media.Brushes.Gray;
                _displayOptionsCollapseButton.ToolTip = "Collapse/expand display options";
                _displayOptionsCollapseButton.Click += delegate(object s, RoutedEventArgs e)
                {
                    _displayOptionsCollapsed = !_displayOptionsCollapsed;
                    ApplyDisplayOptionsCollapsedState();
                };
                Canvas.SetZIndex(_displayOptionsCollapseButton, 6000);
            }

            if (!OverlayCanvas.Children.Contains(_displayOptionsCollapseButton))
                OverlayCanvas.Children.Add(_displayOptionsCollapseButton);

            ApplyDisplayOptionsCollapsedState();
        }

        /// <summary>
        /// Hides or shows the panel and swaps the button's label and minimum width. It then
        /// positions the button before the information text, because the collapsed-state anchor of
        /// the text is read from the button's canvas position.
        /// </summary>
        private void ApplyDisplayOptionsCollapsedState()
        {
            if (_displayOptionsCollapseButton == null)
                return;

            if (SketchOverlayPanel != null)
                SketchOverlayPanel.Visibility = _displayOptionsCollapsed ? Visibility.Collapsed : Visibility.Visible;

            if (_displayOptionsCollapsed)
            {
                _displayOptionsCollapseButton.Content = "Display ▼";
                _displayOptionsCollapseButton.MinWidth = 84.0;
            }
            else
            {
                _displayOptionsCollapseButton.Content = "▲";
                _displayOptionsCollapseButton.MinWidth = 24.0;
            }

            PositionDisplayOptionsCollapseButton();
            PositionFixedTopInfoBelowDisplay();
        }

        /// <summary>
        /// When collapsed, the button sits 8 px right and 4 px below the panel's top-left corner.
        /// When expanded, it is right-aligned inside the panel with a 12 px margin. Without a panel
        /// it stays at (8, 6).
        /// </summary>
        private void PositionDisplayOptionsCollapseButton()
        {
            if (_displayOptionsCollapseButton == null || OverlayCanvas == null)
                return;

            double leftPx = 8.0;
            double topPx = 6.0;

            if (SketchOverlayPanel != null)
            {
                double panelLeft = Canvas.GetLeft(SketchOverlayPanel);
                double panelTop = Canvas.GetTop(SketchOverlayPanel);
                if (double.IsNaN(panelLeft) || double.IsInfinity(panelLeft)) panelLeft = 8.0;
                if (double.IsNaN(panelTop) || double.IsInfinity(panelTop)) panelTop = 6.0;

                if (_displayOptionsCollapsed)
                {
                    leftPx = panelLeft + 8.0;
                    topPx = Math.Max(2.0, panelTop + 4.0);
                }
                else
                {
                    // Measured here because the content and MinWidth may have just changed, so
                    // DesiredSize reflects the current label.
                    _displayOptionsCollapseButton.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    double buttonWidth = _displayOptionsCollapseButton.DesiredSize.Width;
                    if (buttonWidth <= 0.0 || double.IsNaN(buttonWidth) || double.IsInfinity(buttonWidth))
                        buttonWidth = 24.0;

                    double panelWidth = SketchOverlayPanel.ActualWidth;
                    if (panelWidth <= 0.0 || double.IsNaN(panelWidth) || double.IsInfinity(panelWidth))
                        panelWidth = 700.0;

                    // With the panel at left 10, width 700 and a 24 px button, the button's left
                    // edge is 10 + 700 - 24 - 12 = 674.
                    leftPx = panelLeft + panelWidth - buttonWidth - 12.0;
                    topPx = Math.Max(2.0, panelTop + 4.0);
                }
            }

            Canvas.SetLeft(_displayOptionsCollapseButton, leftPx);
            Canvas.SetTop(_displayOptionsCollapseButton, topPx);
        }

        /// <summary>
        /// Places the panel from optional OverlayLeft and OverlayTop values, defaulting to 10 and
        /// resetting NaN or infinity to 10, and then hands off to KeepSketchOverlayPanelInBounds.
        /// </summary>
        private void InitializeSketchOverlayPanelPosition()
        {
            if (SketchOverlayPanel == null)
                return;

            double left = ReadOptionalDoubleMember("OverlayLeft", 10.0);
            double top = ReadOptionalDoubleMember("OverlayTop", 10.0);

            if (double.IsNaN(left) || double.IsInfinity(left)) left = 10.0;
            if (double.IsNaN(top) || double.IsInfinity(top)) top = 10.0;

            Canvas.SetLeft(SketchOverlayPanel, left);
            Canvas.SetTop(SketchOverlayPanel, top);
            KeepSketchOverlayPanelInBounds();
        }
        #endregion

        /// <summary>
        /// Zooms about the point under the cursor. Each wheel event scales by 1.10 in or 1/1.10
        /// out, whatever the size of Delta, and the result is kept between MinScale and 20.
        /// </summary>
        private void HandlePlotCanvasMouseWheel(MouseWheelEventArgs e)
        {
            if (PlotCanvas == null || e == null)
                return;

            Point p;
            // The logical canvas point is preferred; the raw position on PlotCanvas is used only
            // when that lookup fails.
            if (!TryGetPlotCanvasLogicalMousePoint(e, out p))
                p = e.GetPosition(PlotCanvas);

            if (!IsFiniteCanvasPoint(p))
                return;

            double oldZoom = GetPlotZoomScale();
            double factor = e.Delta > 0 ? 1.10 : (1.0 / 1.10);

            double newZoom = oldZoom * factor;
            if (newZoom < MinScale) newZoom = MinScale;
            if (newZoom > 20.0) newZoom = 20.0;

            // At a zoom limit the matrix is left alone. The event is still marked handled, and the
            // hover is refreshed unless a pan is in progress.
            if (Math.Abs(newZoom - oldZoom) < 1e-12)
            {
                e.Handled = true;
                if (!_isPlotPanning)
                    HandlePlotCanvasMouseMove(e);
                return;
            }

            // Screen position of the cursor's canvas point under the old matrix; the new offsets
            // are solved so that the point stays at this screen position.
            Point screenBefore = _canvasMatrix.Transform(p);

            // The matrix is rebuilt as pure uniform scale plus offset; any rotation or skew terms
            // are cleared. For example, at zoom 1 with zero offsets and p = (100, 50), zooming to
            // 1.1 gives offsets (-10, -5), so p still maps to (100, 50).
            Matrix m = _canvasMatrix;
            m.M11 = newZoom;
            m.M12 = 0.0;
            m.M21 = 0.0;
            m.M22 = newZoom;
            m.OffsetX = screenBefore.X - newZoom * p.X;
            m.OffsetY = screenBefore.Y - newZoom * p.Y;

            ApplyCanvasMatrix(m);

            if (!_isPlotPanning)
                HandlePlotCanvasMouseMove(e);

            e.Handled = true;
        }

        /// <summary>
        /// A middle double-click resets the view. A single middle press starts panning, and other
        /// buttons return without marking the event handled.
        /// </summary>
        private void HandlePlotCanvasMouseDown(MouseButtonEventArgs e)
        {
            if (PlotCanvas == null || e == null)
                return;

            if (e.ClickCount == 2 && e.ChangedButton == MouseButton.Middle)
            {
                ResetPlotView();
                e.Handled = true;
                return;
            }

            if (e.ChangedButton != MouseButton.Middle)
                return;

            FrameworkElement panHost = GetPlotPanHost();
            if (panHost == null)
                return;

            _isPlotPanning = true;
            // The start point is recorded in the pan host's coordinates, which later moves are
            // measured against.
            _plotPanLastHostPoint = e.GetPosition(panHost);
            // Capturing the mouse on PlotCanvas keeps move and release events arriving while the
            // pointer is outside it.
            PlotCanvas.CaptureMouse();
            PlotCanvas.Cursor = Cursors.SizeAll;

            if (_renderer != null)
                _renderer.HideHover();

            e.Handled = true;
        }
    }
}
