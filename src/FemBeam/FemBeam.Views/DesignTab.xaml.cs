/*
 * Backs a WPF design tab that lists per-span steel profile rows and runs design work on its host
 * MainWindow, mostly through reflection, so a member the window lacks simply does nothing.
 * Loading, becoming visible and project-load notifications rebuild ProfileOptions from several
 * MainWindow collections, add directional class columns and show or hide the camber columns. User
 * actions (update, clear, auto-design, combination changes, grid combo and camber edits) go
 * through Dispatcher.BeginInvoke at Background priority, are coalesced by per-path "queued" flags,
 * and are skipped while MainWindow reports it is applying a project snapshot. Heavy work runs
 * inside FreezeUiWithOverlayAsync, which keeps a busy overlay up for a minimum time. Guard flags
 * such as _rebuildingProfileOptions and _ignoreProfileComboChanges stop the tab's own grid
 * refreshes from being treated as user choices.
 */
using FemBeam.BeamGeometry;
using FemBeam.CoreModel;
using FemBeam.Design;
using ZennoDor.SectionLibrary;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace FemBeam.Views
{
    public partial class DesignTab : UserControl
    {

        /// <summary>
        /// Get-only, so the instance never changes; LoadProfileOptionsFromMainWindow refills it in
        /// place with Clear then Add, and anything bound to it keeps working across project loads.
        /// </summary>
        public ObservableCollection<SteelProfile> ProfileOptions { get; } =
            new ObservableCollection<SteelProfile>();




        /// <summary>
        /// Makes EnsureHooks a one-shot; Loaded can fire again when the tab is re-added to the
        /// visual tree, and without this flag the combo handler would be attached a second time.
        /// </summary>
        private bool _hooksInstalled = false;

        /// <summary>
        /// Coalesces QueueEnterRefresh: while a refresh is posted but not yet started, further
        /// requests are dropped.
        /// </summary>
        private bool _enterRefreshQueued = false;
        /// <summary>
        /// Coalesces GridComboBox_SelectionChanged so several combo changes before the dispatcher
        /// runs produce one deferred sync.
        /// </summary>
        private bool _gridComboRefreshQueued = false;
        /// <summary>
        /// Latest row object whose combo changed; the deferred sync reads it when it runs, so the
        /// last change wins. Example: rows for spans 2 and 3 both change before the queue drains,
        /// and only span 3 becomes ActiveSpanNo.
        /// </summary>
        private object _gridComboLastRowObj = null;
        /// <summary>
        /// Coalesces QueueProfileOptionsRefresh so a burst of CollectionChanged events (for
        /// instance many Adds in a loop) leads to one rebuild.
        /// </summary>
        private bool _profileOptionsRefreshQueued = false;
        /// <summary>
        /// True while ProfileOptions is being cleared and refilled; clearing can make grid combos
        /// lose their selection and raise SelectionChanged, which the handlers must not treat as a
        /// user edit.
        /// </summary>
        private bool _rebuildingProfileOptions = false;
        /// <summary>
        /// Raised around DesignSpanProfilesGrid.Items.Refresh calls, which regenerate rows and can
        /// make the row combos raise SelectionChanged.
        /// </summary>
        private bool _ignoreProfileComboChanges = false;

        // Prevents early WPF events from running before the page has completed inflating XAML objects.
        private bool _designCombinationUiReady = false;
        /// <summary>
        /// Coalesces QueueDesignCombinationRefresh so several combination-control changes lead to
        /// one design refresh.
        /// </summary>
        private bool _designCombinationRefreshQueued = false;

        // Keeps track of the ProfileOptions source collection so we can refresh
        // when a new project is loaded (replacing the internal collection instance).
        private object _steelProfilesSourceObj = null;
        /// <summary>
        /// The collection whose CollectionChanged is currently subscribed; kept separately so the
        /// handler can be removed from that same instance after the source is replaced.
        /// </summary>
        private INotifyCollectionChanged _steelProfilesNotify = null;
        private bool _silentAdwDialogRunning = false;

        /// <summary>
        /// Set only while DgrCombo_PreviewMouseLeftButtonDown selects a row itself, so
        /// DesignSpanProfilesGrid_SelectionChanged does not run a full span sync for that click.
        /// </summary>
        private bool _suppressDgrSelectionChanged = false;

        public DesignTab()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Order matters: the combo hook is installed before options and columns are prepared, and
        /// the ready flag is set last, so combination events raised while XAML is still settling
        /// are ignored by QueueDesignCombinationRefresh. The flag is set even when no MainWindow is
        /// found.
        /// </summary>
        private void DesignTab_Loaded(object sender, RoutedEventArgs e)
        {
            EnsureHooks();

            var win = GetMainWindow();
            if (win != null)
            {
                EnsureProfileOptions(win);
                EnsureDirectionalClassColumns();
                UpdateCamberColumnVisibilityBestEffort();
            }

            _designCombinationUiReady = true;
        }

        /// <summary>
        /// Runs only when the tab becomes visible, not when it hides. It picks up profile lists or
        /// camber settings changed elsewhere while the tab was hidden, then redraws the rows with
        /// combo changes ignored.
        /// </summary>
        private void DesignTab_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!IsVisible)
                return;

            var win = GetMainWindow();
            if (win == null)
                return;

            // While a snapshot is being applied the window's collections may be half-built, so
            // nothing is read from them.
            if (IsApplyingSnapshot(win))
                return;

            EnsureProfileOptions(win);
            UpdateCamberColumnVisibilityBestEffort();
            try
            {
                _ignoreProfileComboChanges = true;
                // Items.Refresh regenerates the rows; any SelectionChanged this causes from the
                // row combos happens while _ignoreProfileComboChanges is true and is dropped.
                DesignSpanProfilesGrid?.Items.Refresh();
            }
            catch { }
            finally
            {
                _ignoreProfileComboChanges = false;
            }
        }



        /// <summary>
        /// Public entry point MainWindow calls after loading a project. The window is captured now,
        /// but the work is posted at Background priority so it runs after the dispatcher has
        /// handled the higher-priority layout and binding work queued by the load.
        /// </summary>
        public void NotifyProjectLoadedFromMainWindow()
        {
            var win = GetMainWindow();
            if (win == null)
                return;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                EnsureHooks();

                // A loaded project may hold a new profile list instance; EnsureProfileOptions
                // compares references and moves the CollectionChanged subscription onto the new
                // one.
                EnsureProfileOptions(win);
                EnsureDirectionalClassColumns();
                UpdateCamberColumnVisibilityBestEffort();
                try
                {
                    _ignoreProfileComboChanges = true;
                    DesignSpanProfilesGrid?.Items.Refresh();
                }
                catch { }
                finally
                {
                    _ignoreProfileComboChanges = false;
                }
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Attaches GridComboBox_SelectionChanged to the grid with handledEventsToo, so
        /// SelectionChanged bubbling up from the combos inside rows is seen even when some element
        /// has already marked it handled.
        /// </summary>
        private void EnsureHooks()
        {
            if (_hooksInstalled)
                return;

            try
            {
                if (DesignSpanProfilesGrid != null)
                {
                    DesignSpanProfilesGrid.AddHandler(
                        System.Windows.Controls.Primitives.Selector.SelectionChangedEvent,
                        new SelectionChangedEventHandler(GridComboBox_SelectionChanged),
                        handledEventsToo: true);
                }

                // Set whether or not the grid existed; only an exception leaves it false, in which
                // case a later call tries again.
                _hooksInstalled = true;
            }
            catch
            {
                // best-effort
            }
        }

        /// <summary>
        /// Shows or hides the overlay, disables or re-enables ContentRoot, and sets or clears an
        /// application-wide wait cursor. Errors are swallowed, so a missing element only skips its
        /// own part.
        /// </summary>
        private void SetBusyOverlay(bool busy)
        {
            try
            {
                if (BusyOverlay != null)
                {
                    BusyOverlay.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
                    if (busy)
                    {
                        BusyOverlay.Opacity = 1.0;
                        // Invalidating and forcing a layout pass lets the overlay be measured and
                        // arranged right away instead of on a later pass that heavy synchronous
                        // work could delay.
                        BusyOverlay.InvalidateVisual();
                        BusyOverlay.UpdateLayout();
                    }
                }

                if (ContentRoot != null)
                    ContentRoot.IsEnabled = !busy;

                Mouse.OverrideCursor = busy ? Cursors.Wait : null;
            }
            catch { }
        }

        /// <summary>
        /// Incremented by each FreezeUiWithOverlayAsync call; only the newest call may hide the
        /// overlay.
        /// </summary>
        private int _freezeToken = 0;

        /// <summary>
        /// Shows the overlay, yields so it can paint, runs the work, then keeps the overlay up
        /// until at least minMs has passed since the start. Example: with minMs 550 and 200 ms
        /// taken in total (including the 40 ms paint delay), it waits another 350 ms. An exception
        /// from work still goes through the finally block and then propagates to the caller.
        /// </summary>
        private async Task FreezeUiWithOverlayAsync(Func<Task> work, int minMs = 550)
        {
            // Example: call A takes token 1, call B starts during A and takes token 2; when A
            // finishes 1 != 2, so the overlay stays for B, and B hides it.
            var token = ++_freezeToken;
            var started = DateTime.UtcNow;

            SetBusyOverlay(true);

            try
            {
                // give WPF a chance to paint the overlay before heavy sync work
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
                await Task.Delay(40);
            }
            catch { }

            try
            {
                await work();
            }
            finally
            {
                var elapsed = (int)(DateTime.UtcNow - started).TotalMilliseconds;
                var remaining = minMs - elapsed;
                if (remaining > 0)
                    await Task.Delay(remaining);

                // only hide if no newer freeze started
                if (token == _freezeToken)
                    SetBusyOverlay(false);
            }
        }



        /// <summary>
        /// Posts one deferred cache validation and design refresh under the busy overlay. The flag
        /// is cleared at the start of the posted work, before awaiting, so a request made while the
        /// overlay is up queues one more run instead of being lost.
        /// </summary>
        private void QueueEnterRefresh(MainWindow win)
        {
            if (_enterRefreshQueued)
                return;

            _enterRefreshQueued = true;

            Dispatcher.BeginInvoke(new Action(async () =>
            {
                _enterRefreshQueued = false;

                await FreezeUiWithOverlayAsync(async () =>
                {
                    await EnsureAdwLtbCacheValid_BestEffortAsync(win);
                    RefreshDesignViewBestEffort(win);
                }, minMs: 550);

            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Returns null when the control is not in a window or the owning window is not a
        /// MainWindow; every caller treats null as "do nothing".
        /// </summary>
        private MainWindow GetMainWindow()
        {
            return Window.GetWindow(this) as MainWindow;
        }





        /// <summary>
        /// Deferred to Background priority so the column update runs after the current check-box
        /// event has finished, reading UseSlsCamber from the window at that point.
        /// </summary>
        private void UseCamberCheck_Changed(object sender, RoutedEventArgs e)
        {
            // Best-effort: show/hide camber columns when the flag changes while the DesignTab is visible.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateCamberColumnVisibilityBestEffort();
            }), DispatcherPriority.Background);
        }


        /// <summary>
        /// Hides any column headed "Class" (case-insensitive) and adds read-only "Class M+" and
        /// "Class M−" columns bound to row properties, unless columns with those headers already
        /// exist. That check keeps repeated calls from stacking duplicate columns.
        /// </summary>
        private void EnsureDirectionalClassColumns()
        {
            if (DesignSpanProfilesGrid == null)
                return;

            foreach (var col in DesignSpanProfilesGrid.Columns)
            {
                if (col == null)
                    continue;

                string hdr = Convert.ToString(col.Header, CultureInfo.InvariantCulture);
                if (string.Equals(hdr, "Class", StringComparison.OrdinalIgnoreCase))
                    col.Visibility = Visibility.Collapsed;
            }

            bool hasPosCol = DesignSpanProfilesGrid.Columns.Any(column => column != null &&
                string.Equals(Convert.ToString(column.Header, CultureInfo.InvariantCulture), "Class M+", StringComparison.OrdinalIgnoreCase));
            if (!hasPosCol)
            {
                DesignSpanProfilesGrid.Columns.Add(new DataGridTextColumn
                {
                    Header = "Class M+",
                    Width = new DataGridLength(72),
                    IsReadOnly = true,
                    Binding = new Binding("UsedSectionClassMPlusText")
                });
            }

            // The header uses the Unicode minus sign (U+2212), not an ASCII hyphen; the lookup and
            // the column added below must use the same character, or every call adds another
            // column.
            bool hasNegCol = DesignSpanProfilesGrid.Columns.Any(column => column != null &&
                string.Equals(Convert.ToString(column.Header, CultureInfo.InvariantCulture), "Class M−", StringComparison.OrdinalIgnoreCase));
            if (!hasNegCol)
            {
                DesignSpanProfilesGrid.Columns.Add(new DataGridTextColumn
                {
                    Header = "Class M−",
                    Width = new DataGridLength(72),
                    IsReadOnly = true,
                    Binding = new Binding("UsedSectionClassMMinusText")
                });
            }
        }

        /// <summary>
        /// useCamber stays false when the window, the UseSlsCamber property or a bool value is
        /// missing, so the camber columns are hidden by default. Both the span-profile grid and the
        /// SLS grid are updated.
        /// </summary>
        private void UpdateCamberColumnVisibilityBestEffort()
        {
            try
            {
                bool useCamber = false;

                var win = GetMainWindow();
                if (win != null)
                {
                    var v = GetPropertyIfExists(win, "UseSlsCamber");
                    if (v is bool b)
                        useCamber = b;
                }

                ApplyCamberColumnVisibility(DesignSpanProfilesGrid, useCamber);
                ApplyCamberColumnVisibility(DesignSlsGrid, useCamber);
            }
            catch
            {
                // best-effort
            }
        }

        /// <summary>
        /// Only a column whose header is exactly "Camber [mm]" (ordinal, case-sensitive) is
        /// affected; a null grid or column list returns without change.
        /// </summary>
        private static void ApplyCamberColumnVisibility(DataGrid grid, bool visible)
        {
            try
            {
                if (grid == null || grid.Columns == null)
                    return;

                foreach (var col in grid.Columns)
                {
                    if (col == null)
                        continue;

                    var header = Convert.ToString(col.Header, CultureInfo.InvariantCulture);
                    if (string.Equals(header, "Camber [mm]", StringComparison.Ordinal))
                        col.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            catch
            {
                // best-effort
            }
        }

        // -------------------------------------------------
        // Reflection helpers (no compile-time coupling)
        // -------------------------------------------------

        private static bool TryInvokeIfExists(object target, string methodName, params object[] args)
        {
            // Returns true only when a method with that exact name was found, its arguments
            // fitted, and the call completed. If the invoked method throws, the exception is
            // caught and false is returned, so callers fall through to their next alternative even
            // though the first method partly ran.
            if (target == null || string.IsNullOrWhiteSpace(methodName))
                return false;

            try
            {
                var t = target.GetType();

                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

                // Try exact param match first
                var methods = t.GetMethods(flags)
                               .Where(m => string.Equals(m.Name, methodName, StringComparison.Ordinal))
                               .ToList();

                // Overloads are tried in the order reflection returns them, and the first one
                // whose arguments fit is called.
                int want = (args == null) ? 0 : args.Length;

                foreach (var m in methods)
                {
                    var ps = m.GetParameters();
                    // A method is skipped when it has fewer parameters than supplied arguments, or
                    // when any parameter beyond them is required. Example:
                    // RefreshDesignViewBestEffort passes false to PerformDesignUpdate, so a
                    // parameterless PerformDesignUpdate is skipped (0 < 1) and the call returns
                    // false.
                    if (ps.Length < want || ps.Skip(want).Any(p => !p.IsOptional))
                        continue;

                    // Parameters past the given arguments are optional: they take their defaults.
                    object[] callArgs = ps.Select((p, i) => i < want ? args[i] : Type.Missing).ToArray();

                    // try convert simple scalars if needed (int, bool, string, double, float, long)
                    bool ok = true;
                    for (int i = 0; i < want; i++)
                    {
                        var pt = ps[i].ParameterType;
                        var av = callArgs[i];

                        if (av == null)
                        {
                            // allow null for ref types / nullable
                            if (pt.IsValueType && Nullable.GetUnderlyingType(pt) == null)
                            {
                                ok = false;
                                break;
                            }
                            continue;
                        }

                        // Arguments already of the parameter's type, including derived types, pass
                        // unchanged; sender and e from event handlers reach parameters typed
                        // object and RoutedEventArgs this way.
                        if (pt.IsInstanceOfType(av))
                            continue;

                        // basic conversions
                        var targetType = Nullable.GetUnderlyingType(pt) ?? pt;
                        // Only IConvertible values are converted, with the invariant culture.
                        // Example: an int 3 bound for a double parameter becomes 3.0, while a
                        // string "abc" for an int parameter throws, which rejects that overload.
                        // Any other type mismatch rejects it too.
                        if (av is IConvertible)
                        {
                            try { callArgs[i] = Convert.ChangeType(av, targetType, CultureInfo.InvariantCulture); continue; }
                            catch { ok = false; break; }
                        }

                        ok = false;
                        break;
                    }

                    if (!ok)
                        continue;

                    m.Invoke(target, callArgs);
                    return true;
                }
            }
            catch
            {
                // ignore, best-effort
            }

            return false;
        }

        /// <summary>
        /// Unlike TryInvokeIfExists, this needs an exact parameter-type signature, which allows out
        /// and ref parameters through MakeByRefType. It returns null when no such method exists or
        /// the lookup throws.
        /// </summary>
        private static MethodInfo GetMethodBestEffort(Type t, string name, params Type[] paramTypes)
        {
            try
            {
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                return t.GetMethod(name, flags, null, paramTypes, null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null for a missing property, a null target or name, or a lookup or getter
        /// failure, for example an ambiguous name or a getter that throws. Callers cannot tell
        /// these cases apart from a property whose value is null.
        /// </summary>
        private static object GetPropertyIfExists(object target, string propName)
        {
            if (target == null || string.IsNullOrWhiteSpace(propName))
                return null;

            try
            {
                var t = target.GetType();
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var p = t.GetProperty(propName, flags);
                if (p == null)
                    return null;

                return p.GetValue(target, null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns false when the target or property is missing, it has no setter, or conversion or
        /// assignment throws. IConvertible values are converted to the property's underlying type
        /// first. Example: the int 5 assigned to a double property is stored as 5.0.
        /// </summary>
        private static bool SetPropertyIfExists(object target, string propName, object value)
        {
            if (target == null || string.IsNullOrWhiteSpace(propName))
                return false;

            try
            {
                var t = target.GetType();
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

                var p = t.GetProperty(propName, flags);
                if (p == null || !p.CanWrite)
                    return false;

                var pt = p.PropertyType;
                object v = value;

                if (v != null && !pt.IsInstanceOfType(v))
                {
                    var underlying = Nullable.GetUnderlyingType(pt) ?? pt;
                    if (v is IConvertible)
                        v = Convert.ChangeType(v, underlying, CultureInfo.InvariantCulture);
                }

                p.SetValue(target, v, null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Field counterpart of SetPropertyIfExists with the same conversion rules, used to clear a
        /// private backing field when no property exposes it.
        /// </summary>
        private static bool SetFieldIfExists(object target, string fieldName, object value)
        {
            if (target == null || string.IsNullOrWhiteSpace(fieldName))
                return false;

            try
            {
                var t = target.GetType();
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

                var f = t.GetField(fieldName, flags);
                if (f == null)
                    return false;

                var ft = f.FieldType;
                object v = value;

                if (v != null && !ft.IsInstanceOfType(v))
                {
                    var underlying = Nullable.GetUnderlyingType(ft) ?? ft;
                    if (v is IConvertible)
                        v = Convert.ChangeType(v, underlying, CultureInfo.InvariantCulture);
                }

                f.SetValue(target, v);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads ActiveSpanNo through reflection and accepts an int, a string parsed with the
        /// invariant culture, or anything Convert.ToInt32 accepts. Example: "3" gives 3 and 3.0
        /// gives 3, while "abc" or a failed conversion gives null.
        /// </summary>
        private static int? GetActiveSpanNoBestEffort(object win)
        {
            if (win == null)
                return null;

            var v = GetPropertyIfExists(win, "ActiveSpanNo");
            if (v == null)
                return null;

            if (v is int i)
                return i;

            if (v is string s)
            {
                if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                    return parsed;
                return null;
            }

            // last resort conversion
            try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); }
            catch { return null; }
        }

        // -------------------------------------------------
        // Profile options source (MainWindow)
        // -------------------------------------------------

        private void EnsureProfileOptions(MainWindow win)
        {
            if (win == null)
                return;

            // detect source object change (e.g. project load replaces list instance)
            var src = GetSteelProfilesSource(win);
            // Reference comparison: a new list instance after a project load triggers a rehook
            // even when its contents match the old one. When the reference is unchanged, only the
            // reload below runs.
            if (src != _steelProfilesSourceObj)
            {
                // Unhook also clears _steelProfilesSourceObj, so the new source must be stored
                // after it and before Hook.
                UnhookSteelProfiles();
                _steelProfilesSourceObj = src;
                HookSteelProfiles(src);
            }

            LoadProfileOptionsFromMainWindow(win);
        }

        /// <summary>
        /// Provides a best-effort source of available steel profiles for the Design grid combo.
        /// Returns the first profile collection property found on MainWindow, or null.
        /// </summary>
        private object GetSteelProfilesSource(MainWindow win)
        {
            // Primary
            var v = GetPropertyIfExists(win, "SteelProfiles")
                 ?? GetPropertyIfExists(win, "CustomSteelProfiles")
                 ?? GetPropertyIfExists(win, "AllSteelProfiles")
                 ?? GetPropertyIfExists(win, "Profiles")
                 ?? GetPropertyIfExists(win, "AllProfiles")
                 ?? GetPropertyIfExists(win, "DesignProfiles")
                 ?? GetPropertyIfExists(win, "AllDesignProfiles")
                 ?? GetPropertyIfExists(win, "DesignProfilesView")
                 ?? GetPropertyIfExists(win, "SteelProfilesView")
                 ?? GetPropertyIfExists(win, "ProfilesView");


            // Only the first non-null property in this order is returned; a null result means no
            // collection is watched, though LoadProfileOptionsFromMainWindow still reads all the
            // names itself.
            return v;
        }

        /// <summary>
        /// Watches only sources that raise CollectionChanged; for other sources
        /// _steelProfilesNotify stays null and changes are seen only on the next
        /// EnsureProfileOptions call. Removing the handler before adding it keeps one subscription
        /// even if the same instance is hooked twice.
        /// </summary>
        private void HookSteelProfiles(object src)
        {
            try
            {
                if (src is INotifyCollectionChanged ncc)
                {
                    _steelProfilesNotify = ncc;
                    _steelProfilesNotify.CollectionChanged -= SteelProfiles_CollectionChanged;
                    _steelProfilesNotify.CollectionChanged += SteelProfiles_CollectionChanged;
                }
            }
            catch
            {
                _steelProfilesNotify = null;
            }
        }

        private void UnhookSteelProfiles()
        {
            try
            {
                if (_steelProfilesNotify != null)
                    _steelProfilesNotify.CollectionChanged -= SteelProfiles_CollectionChanged;
            }
            catch { }
            finally
            {
                _steelProfilesNotify = null;
                _steelProfilesSourceObj = null;
            }
        }

        /// <summary>
        /// Profile list edits on the window feed into a deferred, coalesced rebuild instead of
        /// rebuilding on every single change.
        /// </summary>
        private void SteelProfiles_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var win = GetMainWindow();
            if (win == null)
                return;

            if (IsApplyingSnapshot(win))
                return;

            QueueProfileOptionsRefresh();
        }

        /// <summary>
        /// The snapshot check runs both before queuing and again when the posted work runs, because
        /// a snapshot may start in between. After rebuilding, the rows are refreshed with combo
        /// changes ignored so the regenerated combos do not count as edits.
        /// </summary>
        private void QueueProfileOptionsRefresh()
        {
            var win = GetMainWindow();
            if (win == null)
                return;

            if (IsApplyingSnapshot(win))
                return;

            if (_profileOptionsRefreshQueued)
                return;

            _profileOptionsRefreshQueued = true;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                _profileOptionsRefreshQueued = false;

                var win2 = GetMainWindow();
                if (win2 == null)
                    return;

                if (IsApplyingSnapshot(win2))
                    return;

                LoadProfileOptionsFromMainWindow(win2);

                try
                {
                    _ignoreProfileComboChanges = true;
                    DesignSpanProfilesGrid?.Items.Refresh();
                }
                catch { }
                finally
                {
                    _ignoreProfileComboChanges = false;
                }
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Gathers every SteelProfile from all ten known window properties, not just the first
        /// found, adds profiles referenced by span rows, then removes duplicates and sorts before
        /// refilling ProfileOptions. _rebuildingProfileOptions stays true for the whole rebuild and
        /// is reset in finally, even when a step throws and leaves the list partly filled.
        /// </summary>
        private void LoadProfileOptionsFromMainWindow(MainWindow win)
        {
            try
            {
                _rebuildingProfileOptions = true;
                var all = new List<SteelProfile>();

                // Non-enumerable or null values are ignored, and items that are not SteelProfile
                // are skipped, so the names can hold any mix of collection types or views.
                Action<object> tryEnum = (object candidate) =>
                {
                    if (candidate == null)
                        return;

                    if (candidate is IEnumerable enumerable)
                    {
                        foreach (var o in enumerable)
                        {
                            if (o is SteelProfile sp)
                                all.Add(sp);
                        }
                    }
                };

                tryEnum(TryGetEnumerableProp(win, "SteelProfiles"));
                tryEnum(TryGetEnumerableProp(win, "CustomSteelProfiles"));
                tryEnum(TryGetEnumerableProp(win, "AllSteelProfiles"));
                tryEnum(TryGetEnumerableProp(win, "Profiles"));
                tryEnum(TryGetEnumerableProp(win, "AllProfiles"));
                tryEnum(TryGetEnumerableProp(win, "DesignProfiles"));
                tryEnum(TryGetEnumerableProp(win, "AllDesignProfiles"));
                tryEnum(GetPropertyIfExists(win, "DesignProfilesView"));
                tryEnum(GetPropertyIfExists(win, "SteelProfilesView"));
                tryEnum(GetPropertyIfExists(win, "ProfilesView"));

                // Ensure any profiles currently used in the model (by profile number)
                // are included even if they are not part of the custom profile library.
                try
                {
                    // Span rows are read by reflection: a Profilnr property is converted to int,
                    // and rows without it or with an unconvertible value are skipped.
                    var spObj = TryGetEnumerableProp(win, "SpanProfiles");
                    if (spObj != null)
                    {
                        foreach (var row in spObj)
                        {
                            if (row == null)
                                continue;

                            int? profNr = null;
                            try
                            {
                                var pProf = row.GetType().GetProperty("Profilnr");
                                var vProf = pProf?.GetValue(row, null);
                                if (vProf is int i0) profNr = i0;
                                else if (vProf != null) profNr = Convert.ToInt32(vProf, CultureInfo.InvariantCulture);
                            }
                            catch { profNr = null; }

                            if (profNr == null)
                                continue;

                            bool exists = false;
                            try
                            {
                                exists = all.Any(p => p != null && p.Profilnr == profNr.Value);
                            }
                            catch { }

                            if (!exists)
                            {
                                // try to find a matching profile in SteelProfiles list
                                try
                                {
                                    // Only SteelProfiles is searched here, and only the first
                                    // profile with a matching Profilnr is added.
                                    var sp2 = TryGetEnumerableProp(win, "SteelProfiles");
                                    if (sp2 != null)
                                    {
                                        foreach (var o in sp2)
                                        {
                                            if (o is SteelProfile sp)
                                            {
                                                if (sp.Profilnr == profNr.Value)
                                                {
                                                    all.Add(sp);
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                }
                catch { }

// Grouping key: "ID:" plus the number when Profilnr is nonzero, otherwise "NM:" plus the trimmed
// Profile, or Series when Profile is null, compared case-insensitively, and the first profile of
// each group is kept. Ordering: positive numbers ascending, then all others by name. Example:
// profiles numbered 12, 0 ("IPE 100") and 3 come out as 3, 12, IPE 100.
var distinct = all
                    .Where(p => p != null)
                    .GroupBy(p =>
                    {
                        // Prefer stable identity key by profile number (Profilnr). All loaded profiles should have unique Profilnr.
                        // Fallback to name-based key only if Profilnr is missing/0.
                        try
                        {
                            int id = p.Profilnr;
                            if (id != 0)
                                return "ID:" + id.ToString(CultureInfo.InvariantCulture);
                        }
                        catch { }

                        string s = (p.Profile ?? p.Series ?? "").Trim();
                        return "NM:" + s;
                    }, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .OrderBy(p =>
                    {
                        // Numeric-first ordering: user expects profiles to follow their Profile number.
                        try
                        {
                            int id = p.Profilnr;
                            return (id > 0) ? id : int.MaxValue;
                        }
                        catch { return int.MaxValue; }
                    })
                    .ThenBy(p => (p.Profile ?? p.Series ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Clearing and adding raise CollectionChanged on the bound list;
                // _rebuildingProfileOptions is still true here, so combo selection events this
                // causes are ignored.
                ProfileOptions.Clear();
                foreach (var p in distinct)
                    ProfileOptions.Add(p);
            }
            catch
            {
                // best-effort
            }
            finally
            {
                _rebuildingProfileOptions = false;
            }
        }

        /// <summary>
        /// Returns null for a null object (the exception is caught), a missing property, a value
        /// that is not IEnumerable, or a getter failure.
        /// </summary>
        private static IEnumerable TryGetEnumerableProp(object obj, string propName)
        {
            try
            {
                var p = obj.GetType().GetProperty(propName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (p == null)
                    return null;

                return p.GetValue(obj, null) as IEnumerable;
            }
            catch
            {
                return null;
            }
        }

        // -----------------------------
        // ADW/LTB cache wrapper
        // -----------------------------
        private async Task EnsureAdwLtbCacheValid_BestEffortAsync(MainWindow win)
        {
            // Completes synchronously: it clears the suppression flags and cache freeze, then asks
            // the window to rebuild its advanced design caches. Failures are swallowed and the
            // returned task is already complete.
            if (win == null)
                return;

            if (IsApplyingSnapshot(win))
                return;

            ClearDesignSuppressFlagBestEffort(win);
            try { win.RefreshAdvancedDesignCachesFromMainWindowState(); } catch { }

            await Task.CompletedTask;
        }

        /// <summary>
        /// True when a bool property named _isApplyingProjectSnapshot or IsApplyingProjectSnapshot,
        /// or a bool field _isApplyingProjectSnapshot, is true. A value of another type or a
        /// reflection error counts as not applying.
        /// </summary>
        private static bool IsApplyingSnapshot(MainWindow win)
        {
            try
            {
                var t = win.GetType();
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

                var pStatic = t.GetProperty("_isApplyingProjectSnapshot", flags)
                           ?? t.GetProperty("IsApplyingProjectSnapshot", flags);
                if (pStatic != null && pStatic.PropertyType == typeof(bool) && (bool)pStatic.GetValue(win, null))
                    return true;

                var f = t.GetField("_isApplyingProjectSnapshot", flags);
                if (f != null && f.FieldType == typeof(bool) && (bool)f.GetValue(win))
                    return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Every step is tried regardless of the others' results, and each is a no-op when the
        /// window lacks that member.
        /// </summary>
        private static void ClearDesignSuppressFlagBestEffort(MainWindow win)
        {
            if (win == null)
                return;

            SetPropertyIfExists(win, "SuppressDesignAutoUpdate", false);
            SetFieldIfExists(win, "_suppressDesignAutoUpdate", false);

            TryInvokeIfExists(win, "UnfreezeUlsPerSpanCache");
            TryInvokeIfExists(win, "UnfreezeDesignUlsPerSpanCache");

            TryInvokeIfExists(win, "MarkUlsPerSpanDirty");
            TryInvokeIfExists(win, "InvalidateUlsPerSpanCache");
        }

        private Task RunAdwOkSilentlyViaHiddenDialogAsync(MainWindow owner)
        {
            if (owner == null)
                return Task.CompletedTask;

            try { owner.RefreshAdvancedDesignCachesFromMainWindowState(); } catch { }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Tries PerformDesignUpdate(false) first and stops only if that call succeeded. Otherwise
        /// all five fallbacks run in order: analysis, per-span ULS, serviceability, summary box and
        /// preview overlay. Each missing or failing step is skipped without stopping the rest.
        /// </summary>
        private void RefreshDesignViewBestEffort(MainWindow win)
        {
            if (win == null)
                return;

            if (IsApplyingSnapshot(win))
                return;

            ClearDesignSuppressFlagBestEffort(win);

            // Runs before the design update so the active span's profile is current when the
            // design is recomputed.
            try { win.UpdateActiveSpanProfile(); } catch { }

            // Prefer the supported design update entry point
            try
            {
                if (TryInvokeIfExists(win, "PerformDesignUpdate", false))
                    return;
            }
            catch { }

            // Fallbacks
            try { TryInvokeIfExists(win, "UpdateDesignAnalysis", false); } catch { }
            try { TryInvokeIfExists(win, "UpdateDesignUls_PerSpanProfiles"); } catch { }
            try { TryInvokeIfExists(win, "RecomputeServiceabilityChecks"); } catch { }
            try { TryInvokeIfExists(win, "UpdateDesignSummaryBox"); } catch { }
            try { TryInvokeIfExists(win, "RefreshDesignPreviewOverlayFromTables"); } catch { }
        }

        // -------------------------------------------------
        // XAML handlers
        // -------------------------------------------------

        private void DesignCombinationSource_Changed(object sender, RoutedEventArgs e)
        {
            QueueDesignCombinationRefresh();
        }

        /// <summary>
        /// Only real selections queue a refresh; a combo reporting both a null item and a null
        /// value is ignored.
        /// </summary>
        private void DesignSelectedCombination_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(sender is ComboBox combo))
                return;

            // Skip empty WPF churn during initial construction.
            if (combo.SelectedItem == null && combo.SelectedValue == null)
                return;

            QueueDesignCombinationRefresh();
        }

        /// <summary>
        /// Gated by the window, the ready flag from Loaded, the snapshot state and the queued flag.
        /// The first three are checked again when the posted work runs, since any of them can
        /// change before the dispatcher gets to it. After refreshing, the project is marked dirty
        /// unless the window is still initializing its UI.
        /// </summary>
        private void QueueDesignCombinationRefresh()
        {
            var win = GetMainWindow();
            if (win == null)
                return;

            if (!_designCombinationUiReady)
                return;

            if (IsApplyingSnapshot(win))
                return;

            if (_designCombinationRefreshQueued)
                return;

            _designCombinationRefreshQueued = true;

            Dispatcher.BeginInvoke(new Action(async () =>
            {
                _designCombinationRefreshQueued = false;
                var localWin = GetMainWindow();
                if (localWin == null)
                    return;

                if (!_designCombinationUiReady)
                    return;
                if (IsApplyingSnapshot(localWin))
                    return;

                await EnsureAdwLtbCacheValid_BestEffortAsync(localWin);
                RefreshDesignViewBestEffort(localWin);
                try
                {
                    if (!localWin.IsUiInitializing)
                        localWin.MarkProjectDirty();
                }
                catch { }
            }), DispatcherPriority.Background);
        }



        /// <summary>
        /// With no load combinations the user gets a warning, but the refresh still runs afterward.
        /// </summary>
        private async void DesignUpdate_Click(object sender, RoutedEventArgs e)
        {
            var win = GetMainWindow();
            if (win == null)
                return;

            if (win.LoadCombinations.Count == 0)
            {
                MessageBox.Show("No combinations available for design. Please check your input data.",
                                "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Ensure the profile options are loaded BEFORE entering async freezeframe
            EnsureProfileOptions(win);

            // The overlay stays up for at least 550 ms even when the refresh finishes faster.
            await FreezeUiWithOverlayAsync(async () =>
            {
                await EnsureAdwLtbCacheValid_BestEffortAsync(win);
                RefreshDesignViewBestEffort(win);
            }, minMs: 550);
        }
            

        /// <summary>
        /// Public entry point that runs the same path as the Update button, passing this control as
        /// sender.
        /// </summary>
        public void TriggerDesignRefresh()
        {
            DesignUpdate_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Tries ClearDesign, then ClearDesignState, then ClearDesignResults, and stops at the
        /// first that succeeds, running its follow-up refresh calls. If none succeeds, the window's
        /// own click handler is called with this event's sender and arguments.
        /// </summary>
        private void DesignClear_Click(object sender, RoutedEventArgs e)
        {
            var win = GetMainWindow();
            if (win == null)
                return;

            if (TryInvokeIfExists(win, "ClearDesign"))
            {
                TryInvokeIfExists(win, "RefreshDesignUIOnly");
                TryInvokeIfExists(win, "Redraw");
                TryInvokeIfExists(win, "UpdateDesignSummaryBox");
                return;
            }

            if (TryInvokeIfExists(win, "ClearDesignState"))
            {
                TryInvokeIfExists(win, "RefreshDesignUIOnly");
                return;
            }

            if (TryInvokeIfExists(win, "ClearDesignResults"))
            {
                TryInvokeIfExists(win, "RefreshDesignUIOnly");
                return;
            }

            TryInvokeIfExists(win, "Design_Clear_Click", sender, e);
        }

        // Auto-design selected span (existing behavior)
        private async void AutoDesignSelectedSpan_Click(object sender, RoutedEventArgs e)
        {
            var win = GetMainWindow();
            if (win == null)
                return;

            try { TryInvokeIfExists(win, "SetAutoDesignStatus", "Auto design selected span: running..."); } catch { }

            await FreezeUiWithOverlayAsync(async () =>
            {
                bool handled = false;

                if (TryInvokeIfExists(win, "AutoDesignSelectedSpan"))
                {
                    handled = true;
                }
                else
                {
                    var span = GetActiveSpanNoBestEffort(win);
                    if (span != null)
                    {
                        if (TryInvokeIfExists(win, "AutoDesignForSpan", span.Value))
                        {
                            handled = true;
                        }
                        else
                        {
                            try
                            {
                                var m = GetMethodBestEffort(win.GetType(), "TryAutoDesignSpan",
                                                            typeof(int), typeof(string).MakeByRefType());
                                if (m != null)
                                {
                                    // The second slot receives the out string; its value and the
                                    // bool result are not read, so any completed invocation counts
                                    // as handled.
                                    var args = new object[] { span.Value, null };
                                    m.Invoke(win, args);
                                    handled = true;
                                }
                            }
                            catch { }

                            if (!handled && TryInvokeIfExists(win, "Design_AutoSelectProfile_ForSpan", span.Value))
                                handled = true;
                        }
                    }

                    if (!handled)
                    {
                        TryInvokeIfExists(win, "Design_AutoSelectProfile_Click", sender, e);
                        // Marked handled even if this last call found nothing, so the summary box
                        // and rows are always refreshed at this point.
                        handled = true;
                    }
                }

                if (handled)
                {
                    try { TryInvokeIfExists(win, "UpdateDesignSummaryBox"); } catch { }
                    try { DesignSpanProfilesGrid?.Items.Refresh(); } catch { }
                }

                await Task.CompletedTask;
            }, minMs: 2000);
        }

        // Auto-design all spans
        private async void AutoDesignAllSpans_Click(object sender, RoutedEventArgs e)
        {
            var win = GetMainWindow();
            if (win == null)
                return;

            try { TryInvokeIfExists(win, "SetAutoDesignStatus", "Auto design selected span: running..."); } catch { }

            await FreezeUiWithOverlayAsync(async () =>
            {
                bool handled = false;

                if (TryInvokeIfExists(win, "AutoDesignAllSpans"))
                    handled = true;
                else if (TryInvokeIfExists(win, "AutoDesignForAllSpans"))
                    handled = true;
                else if (TryInvokeIfExists(win, "Design_AutoSelectProfile_AllSpans"))
                    handled = true;
                else
                {
                    TryInvokeIfExists(win, "Design_AutoSelectProfile_Click", sender, e);
                    handled = true;
                }

                if (handled)
                {
                    try { TryInvokeIfExists(win, "UpdateDesignSummaryBox"); } catch { }
                    try { DesignSpanProfilesGrid?.Items.Refresh(); } catch { }
                }

                await Task.CompletedTask;
            }, minMs: 2000);
        }


        /// <summary>
        /// Same behavior as the detailed steel design button.
        /// </summary>
        private void AdvancedDesign_Click(object sender, RoutedEventArgs e)
        {
            DetailedSteelDesign_Click(sender, e);
        }

        /// <summary>
        /// Tries the window's click handler, then OpenAdvancedDesign, then
        /// ShowAdvancedDesignWindow. The early returns mean the dirty mark at the end is reached
        /// only when neither of the first two calls succeeded.
        /// </summary>
        private void DetailedSteelDesign_Click(object sender, RoutedEventArgs e)
        {
            var win = GetMainWindow();
            if (win == null)
                return;

            if (TryInvokeIfExists(win, "Design_AdvancedDesign_Click", sender, e))
                return;
            if (TryInvokeIfExists(win, "OpenAdvancedDesign"))
                return;

            TryInvokeIfExists(win, "ShowAdvancedDesignWindow");

            try { if (!win.IsUiInitializing) win.MarkProjectDirty(); } catch { }
        }

        private void DetailedTimberDesign_Click(object sender, RoutedEventArgs e)
        {
            ShowDetailedMaterialDesignPlaceholder(BeamMaterialKind.Timber);
        }

        private void DetailedConcreteDesign_Click(object sender, RoutedEventArgs e)
        {
            ShowDetailedMaterialDesignPlaceholder(BeamMaterialKind.Concrete);
        }

        /// <summary>
        /// Uses the factory's message for the material, or a generic one when it returns blank
        /// text. The message box is owned by the host window when there is one, so it stays in
        /// front of that window.
        /// </summary>
        private void ShowDetailedMaterialDesignPlaceholder(BeamMaterialKind materialKind)
        {
            string msg = MaterialDesignModuleFactory.GetNotImplementedMessage(materialKind);
            if (string.IsNullOrWhiteSpace(msg))
                msg = materialKind.ToString() + " detailed design is not implemented yet.";

            var owner = Window.GetWindow(this);
            if (owner != null)
                MessageBox.Show(owner, msg, "Detailed material design", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show(msg, "Detailed material design", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        /// <summary>
        /// Syncs MainWindow to the selected row by setting ActiveSpanNo and SelectedDesignProfilnr,
        /// then asks it to update the active span profile, the selected profile design and the
        /// serviceability checks. It does nothing while a row click selects the row itself, while a
        /// combo inside the grid has focus, during snapshots or option rebuilds, or when the row's
        /// SpanNo is not an int.
        /// </summary>
        private void DesignSpanProfilesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressDgrSelectionChanged)
                return;

            // Ignore the *bubbled* SelectionChanged coming from editing our own ComboBoxes.
            // We only want to react to real grid row changes, otherwise we can cause focus/edit instability.
            if (Keyboard.FocusedElement is DependencyObject fe && FindParent<ComboBox>(fe) != null)
                return;

            var win = GetMainWindow();
            if (win == null)
                return;

            if (IsApplyingSnapshot(win) || _rebuildingProfileOptions || _ignoreProfileComboChanges)
                return;

            var grid = sender as DataGrid;
            if (grid == null)
                return;

            var item = grid.SelectedItem;
            if (item == null)
                return;

            try
            {
                var spanProp = item.GetType().GetProperty("SpanNo");
                var profProp = item.GetType().GetProperty("Profilnr");

                if (spanProp == null)
                    return;

                var spanVal = spanProp.GetValue(item, null);
                if (!(spanVal is int spanNo))
                    return;

                // keep MainWindow in sync
                SetPropertyIfExists(win, "ActiveSpanNo", spanNo);

                if (profProp != null)
                {
                    var profVal = profProp.GetValue(item, null);
                    if (profVal is int profNr)
                        SetPropertyIfExists(win, "SelectedDesignProfilnr", profNr);
                }

                // update glue + design using existing methods
                TryInvokeIfExists(win, "UpdateActiveSpanProfile");
                TryInvokeIfExists(win, "RefreshSelectedProfileDesignFromActiveSpan");

                // also update serviceability/evaluations if available
                TryInvokeIfExists(win, "UpdateSelectedProfileDesign");
            }
            catch
            {
                // best-effort
            }
        }


        private void DesignSpanProfilesGrid_CurrentCellChanged(object sender, EventArgs e)
        {
            // Important: do NOT react to CurrentCellChanged, otherwise clicking a combo cell/editing can
            // re-sync the project while the popup is still open.
            // All real commits are handled via CellEditEnding and row interactions.
        }

        /// <summary>
        /// Handles only committed edits of the column bound to Camber_mm; cancelled edits and other
        /// columns return immediately.
        /// </summary>
        private void DesignSpanProfilesGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Commit external changes (e.g. Camber [mm]) so they propagate into the model and update serviceability.
            if (e == null || e.EditAction != DataGridEditAction.Commit)
                return;

            string bindingPath = null;
            try
            {
                if (e.Column is DataGridBoundColumn bc && bc.Binding is Binding b && b.Path != null)
                    bindingPath = b.Path.Path;
            }
            catch { }

            // Only react to Camber edits (other columns behave as before)
            if (!string.Equals(bindingPath, "Camber_mm", StringComparison.Ordinal))
                return;

            var win = GetMainWindow();
            if (win == null)
                return;

            // Let WPF finish committing the edit before we read cell/row values.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (DesignSpanProfilesGrid != null)
                    {
                        DesignSpanProfilesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                        DesignSpanProfilesGrid.CommitEdit(DataGridEditingUnit.Row, true);
                    }
                }
                catch { }


                TryInvokeIfExists(win, "RecomputeServiceabilityChecks");
                TryInvokeIfExists(win, "UpdateDesignSummaryBox");
                TryInvokeIfExists(win, "RefreshDesignPreviewOverlayFromTables");

                try
                {
                    if (!win.IsUiInitializing)
                        win.MarkProjectDirty();
                }
                catch { }
            }), DispatcherPriority.Background);
        }
        /// <summary>
        /// The grid's own row selection has the DataGrid as OriginalSource and is ignored here;
        /// only combos inside rows pass. The row's SpanNo becomes ActiveSpanNo and the project is
        /// marked dirty, in a deferred step coalesced through _gridComboLastRowObj.
        /// </summary>
        private void GridComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Run only when the *combo itself* changed (ignore bubbling from DataGrid row selection etc.)
            if (!(e.OriginalSource is ComboBox changedCombo))
                return;

            var win = GetMainWindow();
            if (win == null)
                return;

            if (IsApplyingSnapshot(win) || _rebuildingProfileOptions || _ignoreProfileComboChanges)
                return;

            // During DataGrid row rebinding WPF can emit SelectionChanged with no real user choice.
            if (changedCombo.SelectedItem == null && changedCombo.SelectedValue == null)
                return;

            var rowObj = changedCombo.DataContext;
            if (rowObj == null)
                return;

            _gridComboLastRowObj = rowObj;

            if (_gridComboRefreshQueued)
                return;

            _gridComboRefreshQueued = true;

            // IMPORTANT:
            // Do NOT perform heavy WPF ops (ItemsSource rebuild/Validate/UpdateSource) inside the SelectionChanged handler
            // while the combo is still in edit/popup state. This can break editing after re-projecting.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _gridComboRefreshQueued = false;

                var obj = _gridComboLastRowObj;

                var win2 = GetMainWindow();
                if (win2 == null)
                    return;

                // If anything is rebuilding/applying, defer
                if (IsApplyingSnapshot(win2) || _rebuildingProfileOptions || _ignoreProfileComboChanges)
                    return;

                // Commit grid edits so row-bound properties (e.g. SlsQk_Override_kNpm) become persisted BEFORE state sync.
                try
                {
                    if (DesignSpanProfilesGrid != null)
                    {
                        DesignSpanProfilesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                        DesignSpanProfilesGrid.CommitEdit(DataGridEditingUnit.Row, true);
                    }
                }
                catch { }

                try
                {
                    var spanProp = obj?.GetType().GetProperty("SpanNo");
                    if (spanProp != null)
                    {
                        var spanVal = spanProp.GetValue(obj, null);
                        if (spanVal is int spanNo)
                            SetPropertyIfExists(win2, "ActiveSpanNo", spanNo);
                    }
                }
                catch { }

                // NOTE: Do NOT call EnsureProfileOptions()/HookSteelProfiles/RaisePropertyChanged here.
                // If a snapshot applied while the combo was open, the model->UI sync can emit further events,
                // which may cause the active edit to bounce and fail.

                try
                {
                    if (!win2.IsUiInitializing)
                        win2.MarkProjectDirty();
                }
                catch { }

            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Selects the row under the clicked combo with _suppressDgrSelectionChanged set, because
        /// setting IsSelected raises SelectionChanged synchronously. The event is not marked
        /// handled, so the combo still opens.
        /// </summary>
        private void DgrCombo_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Smooth row-click selection when clicking inside grid combos.
            if (!(sender is ComboBox cb))
                return;

            var row = FindParent<DataGridRow>(cb);
            if (row == null)
                return;

            // If the row is already selected, do nothing (don't change focus, don't trigger anything).
            if (row.IsSelected)
                return;

            _suppressDgrSelectionChanged = true;
            try
            {
                row.IsSelected = true;
                row.Focus();
            }
            finally
            {
                _suppressDgrSelectionChanged = false;
            }
        }

        /// <summary>
        /// Walks up the visual tree starting with the element itself and returns the first match,
        /// or null after passing the root.
        /// </summary>
        private static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            while (child != null)
            {
                if (child is T found)
                    return found;

                child = VisualTreeHelper.GetParent(child);
            }
            return null;
        }




    }
}
