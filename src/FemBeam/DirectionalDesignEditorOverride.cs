/*
 * Builds the LTB audit table for the directional section-class report, and provides the helpers
 * that resolve the class, class source, modulus, yield strength and material behind it. Values are
 * read from the window, from source rows and from profiles through lists of candidate method or
 * member names, taking the first that works. DirectionalAuditTryInvokeMethod is the one reflection
 * entry point that picks an overload whose parameters accept the supplied arguments. Class text is
 * reduced to a number 1–4 by DirectionalAuditClassNumber, with 0 meaning no class. The worse
 * directional class, modulus basis, derived lambda and pass/fail text all follow from that number.
 * Missing stored values fall back step by step to span audit data or profile properties rather
 * than failing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace FemBeam
{
    public partial class MainWindow
    {
        /// <summary>
        /// Produces one audit row for each source row that carries at least one of MbRd, EtaLT or
        /// Mcr, sorted by span, then combination, then governing text. spanAuditRows supplies each
        /// span's current M+/M− classes, moduli and fy; when it is null or has no row for a span,
        /// the stored row values alone drive the result. When no source rows can be found at all,
        /// an empty list is returned.
        /// </summary>
        private List<FemBeam.Reporting.DirectionalLtbAuditRow> BuildDirectionalLtbAuditRows(
            IList<FemBeam.Reporting.DirectionalClassSpanAuditRow> spanAuditRows)
        {
            List<FemBeam.Reporting.DirectionalLtbAuditRow> output =
                new List<FemBeam.Reporting.DirectionalLtbAuditRow>();

            object result;
            string error;
            // The return flag is not checked. A failed call leaves result null, so the cast below
            // gives null and the property lookup takes over. Names are tried in the listed order,
            // so a cached report list is preferred over one built on demand.
            DirectionalAuditTryInvokeMethod(
                this,
                new[] { "GetAdvancedDesignReportRowsCache", "GetAdvancedDesignReportRows", "GetAdvancedDesignLtbRowsCache" },
                new object[0],
                out result,
                out error);

            IEnumerable rows = result as IEnumerable;
            if (rows == null)
            {
                // A result that is not enumerable is treated the same as a failed call, and the
                // window's row properties are read instead.
                rows = DirectionalAuditGetEnumerableMember(this, new[] { "AdvancedDesignRows", "AdvancedDesignReportRows" });
            }

            if (rows == null)
            {
                return output;
            }

            foreach (object ltbRow in rows)
            {
                if (ltbRow == null)
                {
                    continue;
                }

                double? mbRd =
                    DirectionalAuditGetNullableDouble(
                        ltbRow, new[] { "MbRd_kNm", "Mb_Rd_kNm", "MbRd" });
                double? etaLt =
                    DirectionalAuditGetNullableDouble(
                        ltbRow, new[] { "EtaLT", "Eta_LTB" });
                double? mcr =
                    DirectionalAuditGetNullableDouble(
                        ltbRow, new[] { "Mcr_kNm", "Mcr" });

                // Rows with none of the three buckling values are not LTB rows for this table and
                // are skipped; a row with only Mcr is still kept.
                if (!mbRd.HasValue && !etaLt.HasValue && !mcr.HasValue)
                {
                    continue;
                }

                // Span number defaults to 0 when no candidate member is present. Span audit rows
                // with a positive Span never match 0, so spanAudit then stays null.
                int spanNo =
                    DirectionalAuditGetInt(
                        ltbRow,
                        0,
                        new[] { "SpanIndex", "SpanNo", "Span" });

                double? mEd =
                    DirectionalAuditGetNullableDouble(
                        ltbRow, new[] { "MEd_kNm", "MEd", "MomentEd_kNm" });

                // Stored side text wins; the sign of MEd is only the fallback when the text names
                // neither side.
                string side =
                    DirectionalAuditNormalizeMomentSide(
                        DirectionalAuditGetMember(
                            ltbRow, new[] { "MomentSideText", "MomentSide", "Side" }),
                        mEd);

                // FirstOrDefault means a duplicated span number in spanAuditRows resolves to its
                // first entry.
                FemBeam.Reporting.DirectionalClassSpanAuditRow spanAudit =
                    spanAuditRows != null
                        ? spanAuditRows.FirstOrDefault(x => x != null && x.Span == spanNo)
                        : null;

                string storedClass =
                    DirectionalAuditClassText(
                        DirectionalAuditGetMember(
                            ltbRow,
                            new[] { "SectionClass", "SectionClassUsed", "UsedSectionClass" }));

                // The worse current class is the higher of the two used directional classes. For
                // example, UsedMPlus 'Class 2' and UsedMMinus 'Class 3' give 'Class 3'.
                string worseClass =
                    spanAudit != null
                        ? DirectionalAuditWorseClass(spanAudit.UsedMPlus, spanAudit.UsedMMinus)
                        : "—";

                // The class stored on the row takes precedence. The span audit's worse class fills
                // in only when the row carries no parsable class 1–4.
                string effectiveClass =
                    DirectionalAuditIsUnavailableClass(storedClass)
                        ? worseClass
                        : storedClass;

                string notes =
                    DirectionalAuditGetString(
                        ltbRow,
                        new[] { "Note", "Notes", "Warning" });

                // The warning is added only when both classes are known and their numbers differ.
                // effectiveClass still keeps the stored class in that case, so the table shows the
                // stored value alongside the warning.
                if (!DirectionalAuditIsUnavailableClass(storedClass) &&
                    !DirectionalAuditIsUnavailableClass(worseClass) &&
                    DirectionalAuditClassNumber(storedClass) != DirectionalAuditClassNumber(worseClass))
                {
                    notes =
                        DirectionalAuditCombineNotes(
                            notes,
                            "Audit warning: the stored LTB row class differs from the worse current M+/M− span class.");
                }

                string storedClassSource =
                    DirectionalAuditGetString(
                        ltbRow,
                        new[] { "SectionClassSource", "ClassSource", "UsedSectionClassSource" });

                // A stored source label is mapped onto the fixed label set and gets the Class 4
                // suffix where needed. Without a stored label, the text is rebuilt from whichever
                // direction supplied the effective class.
                string classSource =
                    string.IsNullOrWhiteSpace(storedClassSource)
                        ? DirectionalAuditBuildConservativeLtbClassSource(spanAudit, effectiveClass)
                        : DirectionalAuditDecorateClassSource(
                            DirectionalAuditNormalizeClassSourceLabel(storedClassSource),
                            effectiveClass);

                string storedSelectionReason =
                    DirectionalAuditGetString(
                        ltbRow,
                        new[] { "LtbClassSelectionReason", "ClassSelectionReason", "SectionClassReason" });

                // A stored reason is kept verbatim; only a blank one is replaced by the reason
                // derived from the span's two directional classes.
                string selectionReason =
                    string.IsNullOrWhiteSpace(storedSelectionReason)
                        ? DirectionalAuditBuildLtbSelectionReason(spanAudit)
                        : storedSelectionReason;

                string storedModulusBasis =
                    DirectionalAuditGetString(
                        ltbRow,
                        new[] { "SectionModulusBasis", "WyBasis", "ResistanceBasis" });

                // The basis text follows the effective class: plastic for 1–2, elastic for 3, and
                // an unavailable label otherwise.
                string modulusBasis =
                    string.IsNullOrWhiteSpace(storedModulusBasis)
                        ? DirectionalAuditModulusBasis(effectiveClass)
                        : storedModulusBasis;

                // Modulus resolution stops at the first value found, in this order: the stored row
                // modulus, the profile property for the effective class, then the span audit
                // modulus for the matching direction.
                double? modulus =
                    DirectionalAuditGetNullableDouble(
                        ltbRow,
                        new[] { "SectionModulusUsed_m3", "WyUsed_m3", "WUsed_m3", "Wy_m3" });

                if (!modulus.HasValue)
                {
                    modulus =
                        DirectionalAuditSectionModulus(
                            DirectionalAuditGetEffectiveProfile(spanNo),
                            effectiveClass);
                }

                // If the effective class number equals the M− class number the M− modulus is
                // taken, otherwise the M+ one. With equal directional classes this picks M−, and
                // an unavailable effective class (0) against an unavailable M− class (0) also
                // selects M−.
                if (!modulus.HasValue && spanAudit != null)
                {
                    modulus =
                        DirectionalAuditClassNumber(effectiveClass) ==
                            DirectionalAuditClassNumber(spanAudit.UsedMMinus)
                            ? spanAudit.ModulusMMinus_m3
                            : spanAudit.ModulusMPlus_m3;
                }

                double? lambdaLt =
                    DirectionalAuditGetNullableDouble(
                        ltbRow,
                        new[] { "LambdaLT", "LambdaBarLT", "Lambda_LT" });

                // Lambda is derived only when the row stores none, and it needs modulus, span fy
                // and Mcr together. Without a span audit row fy is null, so lambda stays null.
                if (!lambdaLt.HasValue)
                {
                    lambdaLt =
                        DirectionalAuditDeriveLambdaLt(
                            modulus,
                            spanAudit != null ? spanAudit.Fy_MPa : (double?)null,
                            mcr);
                }

                bool usableClass =
                    DirectionalAuditIsUsableClass(effectiveClass);

                double? chi =
                    DirectionalAuditGetNullableDouble(ltbRow, new[] { "ChiLT", "Chi_LT" });
                // Class 4 or an unknown class has no usable resistance here. Every resistance
                // value is cleared even when the row stored one, the basis is replaced by its
                // unavailable text, and the result becomes N/A.
                if (!usableClass)
                {
                    modulus = null;
                    modulusBasis = DirectionalAuditModulusBasis(effectiveClass);
                    lambdaLt = null;
                    chi = null;
                    mbRd = null;
                    etaLt = null;
                }

                output.Add(
                    new FemBeam.Reporting.DirectionalLtbAuditRow
                    {
                        SpanIndex = spanNo,
                        Governing = DirectionalAuditGetString(
                            ltbRow,
                            new[] { "Governing", "GoverningType", "CheckType" }),
                        CombinationName = DirectionalAuditGetString(
                            ltbRow,
                            new[] { "CombinationName", "Combination", "CombName" }),
                        MomentSide = side,
                        SectionClass = effectiveClass,
                        SectionClassSource = classSource,
                        SelectionReason = selectionReason,
                        SectionModulusBasis = modulusBasis,
                        SectionModulusUsed_m3 = modulus,
                        Lb_m = DirectionalAuditGetNullableDouble(
                            ltbRow,
                            new[] { "Lb_m", "LbEff_m", "UnbracedLength_m" }),
                        Mcr_kNm = mcr,
                        LambdaLT = lambdaLt,
                        ChiLT = chi,
                        MbRd_kNm = mbRd,
                        EtaLT = etaLt,
                        Result = DirectionalAuditResultText(usableClass, etaLt),
                        Note = notes
                    });
            }

            // Null combination and governing texts sort as empty strings, so within a span they
            // come before named ones.
            return output
                .OrderBy(x => x.SpanIndex)
                .ThenBy(x => x.CombinationName ?? string.Empty)
                .ThenBy(x => x.Governing ?? string.Empty)
                .ToList();
        }

        /// <summary>
        /// Explains, from the span's two directional classes, why the LTB class applies over the
        /// unbraced segment; any positive class number counts as available. A null spanAudit means
        /// the class can only have come from the source row itself.
        /// </summary>
        private static string DirectionalAuditBuildLtbSelectionReason(
            FemBeam.Reporting.DirectionalClassSpanAuditRow spanAudit)
        {
            if (spanAudit == null)
            {
                return "Class stored on the governing Advanced Design/LTB row";
            }

            int plusClass = DirectionalAuditClassNumber(spanAudit.UsedMPlus);
            int minusClass = DirectionalAuditClassNumber(spanAudit.UsedMMinus);

            if (plusClass > 0 && minusClass > 0)
            {
                return plusClass == minusClass
                    ? "Equal M+/M− classes; conservative unbraced-segment class unchanged"
                    : "Worse available M+/M− class over the unbraced span/segment";
            }

            // Reached when at most one direction has a class: one available side gives the
            // single-class reason, and none gives the no-class reason.
            return plusClass > 0 || minusClass > 0
                ? "Only available directional class over the unbraced span/segment"
                : "No usable directional class is available for the unbraced span/segment";
        }

        /// <summary>
        /// Names the direction that supplied classText and appends that direction's stored source
        /// text, or 'Unavailable' when it is null; the Class 4 suffix is added where it applies.
        /// Checks run in order: one direction only, equal classes, then whichever direction equals
        /// the effective class, M− first. Example: M+ Class 2, M− Class 3 and classText 'Class 3'
        /// give 'Worse directional class from M− — ' plus SourceMMinus. When classText matches
        /// neither side, the generic conservative label is used.
        /// </summary>
        private static string DirectionalAuditBuildConservativeLtbClassSource(
            FemBeam.Reporting.DirectionalClassSpanAuditRow spanAudit,
            string classText)
        {
            if (spanAudit == null)
            {
                return DirectionalAuditDecorateClassSource(
                    "Conservative directional LTB class",
                    classText);
            }

            int effectiveClass = DirectionalAuditClassNumber(classText);
            int plusClass = DirectionalAuditClassNumber(spanAudit.UsedMPlus);
            int minusClass = DirectionalAuditClassNumber(spanAudit.UsedMMinus);

            string source;
            if (plusClass <= 0 && minusClass > 0)
            {
                source = "Only available directional class from M− — "
                         + (spanAudit.SourceMMinus ?? "Unavailable");
            }
            else if (minusClass <= 0 && plusClass > 0)
            {
                source = "Only available directional class from M+ — "
                         + (spanAudit.SourceMPlus ?? "Unavailable");
            }
            else if (plusClass > 0 && minusClass > 0 && plusClass == minusClass)
            {
                source = "Equal directional classes — M+: "
                         + (spanAudit.SourceMPlus ?? "Unavailable")
                         + "; M−: "
                         + (spanAudit.SourceMMinus ?? "Unavailable");
            }
            else if (effectiveClass > 0 && effectiveClass == minusClass && minusClass >= plusClass)
            {
                source = "Worse directional class from M− — "
                         + (spanAudit.SourceMMinus ?? "Unavailable");
            }
            else if (effectiveClass > 0 && effectiveClass == plusClass)
            {
                source = "Worse directional class from M+ — "
                         + (spanAudit.SourceMPlus ?? "Unavailable");
            }
            else
            {
                source = "Conservative directional LTB class";
            }

            return DirectionalAuditDecorateClassSource(source, classText);
        }

        /// <summary>
        /// Tries a whole-beam classification refresh first. If none of those methods exists or each
        /// one throws, it refreshes span by span over the span profile rows. Returns true when at
        /// least one refresh call completed. When warnings is not null, it receives one line for
        /// each failure path.
        /// </summary>
        private bool DirectionalAuditRefreshAllSpanClassifications(
            IList<string> warnings)
        {
            string error;

            // Success here only means a method ran without throwing; its return value is not
            // inspected.
            object result;
            if (DirectionalAuditInvokeNoArg(
                    new[]
                    {
                        "RecalculateAllSpanClassifications",
                        "EnsureAllSpanClassificationsCurrent",
                        "RefreshAllSpanSectionClassifications"
                    },
                    out result,
                    out error))
            {
                return true;
            }

            IEnumerable rows =
                DirectionalAuditGetEnumerableMember(
                    this, new[] { "SpanProfiles", "SpanProfileRows" });

            if (rows == null)
            {
                if (warnings != null)
                {
                    // error comes from the failed whole-beam attempt, so this warning explains why
                    // that route failed.
                    warnings.Add("Span classification refresh: " + error);
                }
                return false;
            }

            bool refreshed = false;
            foreach (object spanRow in rows)
            {
                if (spanRow == null)
                {
                    continue;
                }

                int spanNo =
                    DirectionalAuditGetInt(
                        spanRow, 0, new[] { "SpanNo", "SpanIndex", "Span" });

                object innerResult;
                string innerError;
                // Each span is first refreshed by passing its row object. The span number is tried
                // instead only if no overload accepts the row and the number is positive.
                bool ok =
                    DirectionalAuditTryInvokeMethod(
                        this,
                        new[] { "RefreshSpanSectionClassification" },
                        new object[] { spanRow },
                        out innerResult,
                        out innerError);

                if (!ok && spanNo > 0)
                {
                    ok =
                        DirectionalAuditTryInvokeMethod(
                            this,
                            new[] { "RefreshSpanSectionClassification" },
                            new object[] { spanNo },
                            out innerResult,
                            out innerError);
                }

                // One successful span is enough to report success; failures of other spans are not
                // reported one by one.
                refreshed = refreshed || ok;
            }

            if (!refreshed && warnings != null)
            {
                warnings.Add(
                    "Span classification refresh method was not found; ULS refresh remains the fallback.");
            }

            return refreshed;
        }

        /// <summary>
        /// Uses the span-specific design profile when that method returns a SteelProfile. Any other
        /// outcome, including a null or differently typed result, falls back to the window's
        /// selected profile, which may itself be null.
        /// </summary>
        private FemBeam.BeamGeometry.SteelProfile DirectionalAuditGetEffectiveProfile(int spanNo)
        {
            object result;
            string error;
            DirectionalAuditTryInvokeMethod(
                this,
                new[] { "GetEffectiveDesignProfileForSpan" },
                new object[] { spanNo },
                out result,
                out error);

            FemBeam.BeamGeometry.SteelProfile profile =
                result as FemBeam.BeamGeometry.SteelProfile;
            if (profile != null)
            {
                return profile;
            }

            // SelectedProfileDesign and SelectedProfile are passed as candidate names; the cast
            // yields null when the value found is not a SteelProfile.
            return DirectionalAuditGetMember(
                this, new[] { "SelectedProfileDesign", "SelectedProfile" })
                as FemBeam.BeamGeometry.SteelProfile;
        }

        /// <summary>
        /// Uses the span's own material name when the span method gives non-blank text. Otherwise
        /// it reads the selected project material, with Name and Grade as candidate members.
        /// </summary>
        private string DirectionalAuditGetEffectiveMaterialName(int spanNo)
        {
            object result;
            string error;
            DirectionalAuditTryInvokeMethod(
                this,
                new[] { "GetEffectiveMaterialNameForSpan" },
                new object[] { spanNo },
                out result,
                out error);

            string text = DirectionalAuditConvertString(result);
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            object material = DirectionalAuditGetMember(this, new[] { "SelectedMaterial" });
            return DirectionalAuditGetString(material, new[] { "Name", "Grade" });
        }

        /// <summary>
        /// Labels where a span's material comes from. The UseProjectDefault check is made first,
        /// with true passed as the fallback argument; only when it yields false is an explicit
        /// assignment looked for.
        /// </summary>
        private string DirectionalAuditGetMaterialSource(int spanNo, object spanRow)
        {
            object assignment =
                DirectionalAuditGetMember(spanRow, new[] { "MaterialAssignment" });
            if (DirectionalAuditGetBool(
                    assignment, true, new[] { "UseProjectDefault" }))
            {
                return "Project default";
            }

            object result;
            string error;
            bool explicitAssignment = false;
            // The span query counts only when it ran and returned a bool; any other outcome treats
            // the span as not explicitly assigned.
            if (DirectionalAuditTryInvokeMethod(
                    this,
                    new[] { "IsExplicitMaterialAssignmentForSpan" },
                    new object[] { spanNo },
                    out result,
                    out error) && result is bool)
            {
                explicitAssignment = (bool)result;
            }

            if (explicitAssignment)
            {
                return "Explicit span material";
            }

            // Reaching here means the span asked for its own material but the window did not
            // confirm it. The label therefore says fallback, and names the requested material when
            // known.
            string materialName =
                DirectionalAuditGetString(assignment, new[] { "MaterialName", "Name" });
            return string.IsNullOrWhiteSpace(materialName)
                ? "Project default fallback — explicit assignment unresolved"
                : "Project default fallback — unresolved explicit material: "
                  + materialName;
        }

        /// <summary>
        /// Resolves fy for a span in three steps. First the span method is called with span,
        /// profile and project default fy, then the same names with only the span number, and
        /// finally the project default itself is used. A step counts only when it gives a positive
        /// value, so 0 or negative results fall through. Example: a span method returning 0 both
        /// times with DesignFy_MPa 355 yields 355; a non-positive project default yields null.
        /// </summary>
        private double? DirectionalAuditGetEffectiveFy(
            int spanNo,
            FemBeam.BeamGeometry.SteelProfile profile)
        {
            double defaultFy =
                DirectionalAuditGetNullableDouble(
                    this, new[] { "DesignFy_MPa", "Fy_MPa" }) ?? 0d;

            object result;
            string error;
            DirectionalAuditTryInvokeMethod(
                this,
                new[] { "GetEffectiveFykForSpan", "GetEffectiveFyForSpan" },
                new object[] { spanNo, profile, defaultFy },
                out result,
                out error);

            double? fy = DirectionalAuditConvertNullableDouble(result);
            if (fy.HasValue && fy.Value > 0d)
            {
                return fy;
            }

            // With only the span number supplied, a method taking more parameters can still match,
            // its remaining parameters filled with defaults by DirectionalAuditTryInvokeMethod.
            DirectionalAuditTryInvokeMethod(
                this,
                new[] { "GetEffectiveFykForSpan", "GetEffectiveFyForSpan" },
                new object[] { spanNo },
                out result,
                out error);

            fy = DirectionalAuditConvertNullableDouble(result);
            if (fy.HasValue && fy.Value > 0d)
            {
                return fy;
            }

            return defaultFy > 0d ? (double?)defaultFy : null;
        }

        /// <summary>
        /// Chooses the label explaining where one direction's class came from; plus is true for M+
        /// and false for M−. The order is: a legacy migration mark on the span row, the
        /// direction-specific source on classification, a generic legacy source, an enabled
        /// override, a calculated class, keywords in the classification note, a Class 4 check, and
        /// finally 'Unavailable'. Labels from the first five branches get the Class 4 suffix when
        /// usedClass is Class 4; the later ones are returned bare.
        /// </summary>
        private static string DirectionalAuditResolveClassSource(
            FemBeam.BeamGeometry.SteelProfile profile,
            object spanRow,
            object classification,
            bool plus,
            bool overrideEnabled,
            string calculatedClass,
            string usedClass)
        {
            string migrationSource =
                DirectionalAuditGetString(
                    spanRow, new[] { "DirectionalClassMigrationSource" });
            if (!string.IsNullOrWhiteSpace(migrationSource) &&
                migrationSource.IndexOf("legacy", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return DirectionalAuditDecorateClassSource(
                    "Legacy project migration",
                    usedClass);
            }

            // Three naming patterns for the direction-specific source are tried, each switched
            // between M+ and M− by plus.
            string source =
                DirectionalAuditGetString(
                    classification,
                    new[] { plus ? "UsedMPlusSource" : "UsedMMinusSource",
                            plus ? "MPlusSource" : "MMinusSource",
                            plus ? "SourceMPlus" : "SourceMMinus" });
            if (!string.IsNullOrWhiteSpace(source))
            {
                string normalizedSource =
                    DirectionalAuditNormalizeClassSourceLabel(source);
                // A stored 'Span override' is relabeled as a profile override when the caller
                // reports an override and the profile itself has that direction's override
                // enabled.
                if (overrideEnabled &&
                    string.Equals(
                        normalizedSource,
                        "Span override",
                        StringComparison.OrdinalIgnoreCase) &&
                    DirectionalAuditProfileOverrideEnabled(profile, plus))
                {
                    normalizedSource = "Profile override";
                }

                return DirectionalAuditDecorateClassSource(normalizedSource, usedClass);
            }

            string generic =
                DirectionalAuditGetString(
                    classification, new[] { "Source", "Method" });
            if (!string.IsNullOrWhiteSpace(generic) &&
                generic.IndexOf("legacy", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return DirectionalAuditDecorateClassSource(
                    "Legacy project migration",
                    usedClass);
            }

            if (overrideEnabled)
            {
                return DirectionalAuditDecorateClassSource(
                    DirectionalAuditProfileOverrideEnabled(profile, plus)
                        ? "Profile override"
                        : "Span override",
                    usedClass);
            }

            // A calculated source needs both the calculated and the used class to parse to 1–4.
            // Otherwise the classification's note text is searched for the reason no class exists.
            if (!DirectionalAuditIsUnavailableClass(calculatedClass) &&
                !DirectionalAuditIsUnavailableClass(usedClass))
            {
                return DirectionalAuditDecorateClassSource(
                    "Automatically calculated",
                    usedClass);
            }

            string reason =
                DirectionalAuditGetString(
                    classification, new[] { "Note", "Error", "Warning" });
            if (!string.IsNullOrWhiteSpace(reason))
            {
                // Keyword order matters: a note that mentions both topology and geometry is
                // reported as unsupported topology.
                if (reason.IndexOf("topology", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return "Unsupported topology";
                }
                if (reason.IndexOf("geometry", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    reason.IndexOf("dimension", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return "Missing section geometry";
                }
                if (reason.IndexOf("class 4", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    reason.IndexOf("effective propert", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return "Class 4 effective properties unavailable";
                }
            }

            // Without a matching note, a Class 4 on either the used or the calculated side still
            // explains the missing class.
            if (DirectionalAuditClassNumber(usedClass) == 4 ||
                DirectionalAuditClassNumber(calculatedClass) == 4)
            {
                return "Class 4 effective properties unavailable";
            }

            return "Unavailable";
        }

        /// <summary>
        /// Maps free-form source text onto the fixed labels by case-insensitive keyword, checked in
        /// order so that the first match wins; unmatched text is returned trimmed. Examples:
        /// 'Profile class override' gives 'Profile override', any other text containing 'override'
        /// gives 'Span override', and 'Calculated (auto)' gives 'Automatically calculated'.
        /// </summary>
        private static string DirectionalAuditNormalizeClassSourceLabel(string source)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                return "Unavailable";
            }

            string text = source.Trim();
            if (text.IndexOf("legacy", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Legacy project migration";
            }
            if (text.IndexOf("profile", StringComparison.OrdinalIgnoreCase) >= 0 &&
                text.IndexOf("override", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Profile override";
            }
            if (text.IndexOf("span", StringComparison.OrdinalIgnoreCase) >= 0 &&
                text.IndexOf("override", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Span override";
            }
            if (text.IndexOf("override", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Span override";
            }
            if (text.IndexOf("automat", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("calculat", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Automatically calculated";
            }
            if (text.IndexOf("topology", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Unsupported topology";
            }
            if (text.IndexOf("geometry", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("dimension", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Missing section geometry";
            }

            return text;
        }

        /// <summary>
        /// Appends the Class 4 note at most once: a label that already mentions 'Class 4', in any
        /// case, is left alone, so decorating twice does not duplicate it. A blank source becomes
        /// 'Unavailable'.
        /// </summary>
        private static string DirectionalAuditDecorateClassSource(
            string source,
            string classText)
        {
            string output = string.IsNullOrWhiteSpace(source) ? "Unavailable" : source.Trim();
            if (DirectionalAuditClassNumber(classText) == 4 &&
                output.IndexOf("Class 4", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return output + " — Class 4 effective properties unavailable";
            }
            return output;
        }

        /// <summary>
        /// Reads the profile's override object for the requested direction and reports its enabled
        /// flag, passing false as the fallback. When no overrides object is found, the result is
        /// false.
        /// </summary>
        private static bool DirectionalAuditProfileOverrideEnabled(
            FemBeam.BeamGeometry.SteelProfile profile,
            bool plus)
        {
            object overrides =
                DirectionalAuditGetMember(
                    profile,
                    new[] { "SectionClassOverrides", "DirectionalClassOverrides" });
            if (overrides == null)
            {
                return false;
            }

            object side =
                DirectionalAuditGetMember(
                    overrides,
                    new[] { plus ? "MPlus" : "MMinus", plus ? "Plus" : "Minus" });
            return DirectionalAuditGetBool(
                side,
                false,
                new[] { "IsEnabled", "Enabled", "UseOverride" });
        }

        /// <summary>
        /// Classes 1 and 2 use the plastic modulus and class 3 the elastic one. Class 4 and
        /// unparsable text get descriptive unavailable labels instead of a modulus name.
        /// </summary>
        private static string DirectionalAuditModulusBasis(string classText)
        {
            int iClass = DirectionalAuditClassNumber(classText);
            switch (iClass)
            {
                case 1:
                case 2:
                    return "Wpl,y";
                case 3:
                    return "Wel,y";
                case 4:
                    return "Effective properties unavailable";
                default:
                    return "Unavailable";
            }
        }

        /// <summary>
        /// Returns the modulus for the class basis. The profile's GetUsedSectionProperty with
        /// 'WplY' or 'Wy' is tried first and accepted only when positive; after that come the
        /// profile's plain modulus properties. Class 4, unknown classes and a null profile give
        /// null, which leaves the caller to fall back on span audit moduli.
        /// </summary>
        private static double? DirectionalAuditSectionModulus(
            FemBeam.BeamGeometry.SteelProfile profile,
            string classText)
        {
            if (profile == null)
            {
                return null;
            }

            int iClass = DirectionalAuditClassNumber(classText);
            string key = null;
            if (iClass == 1 || iClass == 2)
            {
                key = "WplY";
            }
            else if (iClass == 3)
            {
                key = "Wy";
            }
            else
            {
                return null;
            }

            object result;
            string error;
            if (DirectionalAuditTryInvokeMethod(
                    profile,
                    new[] { "GetUsedSectionProperty" },
                    new object[] { key },
                    out result,
                    out error))
            {
                double? value = DirectionalAuditConvertNullableDouble(result);
                if (value.HasValue && value.Value > 0d)
                {
                    return value;
                }
            }

            // The key chosen above also selects the plain property set: plastic names for classes
            // 1–2, elastic names for class 3.
            return iClass == 1 || iClass == 2
                ? DirectionalAuditGetNullableDouble(
                    profile, new[] { "Wyp_m3", "WplY_m3", "Wpl_y_m3" })
                : DirectionalAuditGetNullableDouble(
                    profile, new[] { "Wy_m3", "WelY_m3", "Wel_y_m3" });
        }

        /// <summary>
        /// Returns the higher class number as 'Class n', ignoring a side that does not parse. For
        /// example, ('Class 2', 'Class 3') gives 'Class 3' and ('—', 'Class 1') gives 'Class 1'.
        /// When neither side parses, the dash is returned, and the class checks treat it as
        /// unavailable.
        /// </summary>
        private static string DirectionalAuditWorseClass(string a, string b)
        {
            int classA = DirectionalAuditClassNumber(a);
            int classB = DirectionalAuditClassNumber(b);
            if (classA <= 0)
            {
                return classB <= 0 ? "—" : DirectionalAuditClassText(classB);
            }
            if (classB <= 0)
            {
                return DirectionalAuditClassText(classA);
            }
            return DirectionalAuditClassText(Math.Max(classA, classB));
        }

        /// <summary>
        /// Only classes 1 to 3 have a modulus basis in this file, so only they keep resistance
        /// values in the audit rows.
        /// </summary>
        private static bool DirectionalAuditIsUsableClass(string classText)
        {
            int iClass = DirectionalAuditClassNumber(classText);
            return iClass >= 1 && iClass <= 3;
        }

        private static bool DirectionalAuditIsUnavailableClass(string classText)
        {
            return DirectionalAuditClassNumber(classText) <= 0;
        }

        /// <summary>
        /// Extracts a class from text by searching for the digits 1, 2, 3 and 4 in that order and
        /// returning the first one found; 'Class 3' gives 3. Blank text, the dash placeholders, and
        /// text containing 'unknown' or 'unavailable' give 0. Every caller here reads 0 as meaning
        /// no class.
        /// </summary>
        private static int DirectionalAuditClassNumber(string classText)
        {
            if (string.IsNullOrWhiteSpace(classText))
            {
                return 0;
            }

            string normalized = classText.Trim();
            if (normalized.IndexOf("unknown", StringComparison.OrdinalIgnoreCase) >= 0 ||
                normalized.IndexOf("unavailable", StringComparison.OrdinalIgnoreCase) >= 0 ||
                normalized == "—" ||
                normalized == "-")
            {
                return 0;
            }

            for (int iClass = 1; iClass <= 4; iClass++)
            {
                if (normalized.IndexOf(
                        iClass.ToString(CultureInfo.InvariantCulture),
                        StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return iClass;
                }
            }

            return 0;
        }

        /// <summary>
        /// Formats a raw class value for display. Numbers 1–4, as boxed integers or numeric
        /// strings, become 'Class n'; null, blank, 0 and unknown or unavailable text become the
        /// dash. Other text is re-parsed, so 'cl. 2' becomes 'Class 2', and text with no digit 1–4
        /// is returned trimmed.
        /// </summary>
        private static string DirectionalAuditClassText(object value)
        {
            if (value == null)
            {
                return "—";
            }

            // Conversion failures, such as non-numeric text, are swallowed so that the text path
            // below handles the value.
            try
            {
                int iClass = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                if (iClass >= 1 && iClass <= 4)
                {
                    return "Class " + iClass.ToString(CultureInfo.InvariantCulture);
                }
            }
            catch
            {
            }

            string text = DirectionalAuditConvertString(value);
            if (string.IsNullOrWhiteSpace(text))
            {
                return "—";
            }

            if (text.IndexOf("unknown", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("unavailable", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text == "0")
            {
                return "—";
            }

            int parsedClass = DirectionalAuditClassNumber(text);
            return parsedClass > 0 ? "Class " + parsedClass.ToString(CultureInfo.InvariantCulture) : text.Trim();
        }

        /// <summary>
        /// Keywords for the negative side are checked first, so text containing both markers counts
        /// as M−. With no recognizable text, only an MEd below −1e-9 gives M−; a null, zero or
        /// positive MEd gives M+.
        /// </summary>
        private static string DirectionalAuditNormalizeMomentSide(object sideObject, double? mEd)
        {
            string text = DirectionalAuditConvertString(sideObject);
            if (!string.IsNullOrWhiteSpace(text))
            {
                string normalized = text.Trim();
                if (normalized.IndexOf("minus", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    normalized.IndexOf("M-", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    normalized.IndexOf("M−", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    normalized.IndexOf("hog", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return "M−";
                }

                if (normalized.IndexOf("plus", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    normalized.IndexOf("M+", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    normalized.IndexOf("sag", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return "M+";
                }
            }

            return mEd.HasValue && mEd.Value < -1e-9 ? "M−" : "M+";
        }

        /// <summary>
        /// Utilisation at or below 1 plus a 1e-9 tolerance passes, so 1.0 is OK and 1.01 is NOT OK.
        /// A missing or non-finite value shows the dash, and an unusable class shows N/A whatever
        /// eta is.
        /// </summary>
        private static string DirectionalAuditResultText(bool usable, double? eta)
        {
            if (!usable)
            {
                return "N/A";
            }
            if (!eta.HasValue || double.IsNaN(eta.Value) || double.IsInfinity(eta.Value))
            {
                return "—";
            }
            return eta.Value <= 1.0 + 1e-9 ? "OK" : "NOT OK";
        }

        private static bool DirectionalAuditIsFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Computes sqrt(W·fy/Mcr) with W in m³, fy in MPa and Mcr in kNm. W·fy comes out in MNm,
        /// so the factor 1000 brings it to kNm. Example: W 0.001 m³, fy 355 MPa and Mcr 500 kNm
        /// give a ratio of 0.71 and a lambda of about 0.843. Any missing, non-finite or
        /// non-positive input returns null.
        /// </summary>
        private static double? DirectionalAuditDeriveLambdaLt(
            double? modulus_m3,
            double? fy_MPa,
            double? mcr_kNm)
        {
            if (!modulus_m3.HasValue || !fy_MPa.HasValue || !mcr_kNm.HasValue)
            {
                return null;
            }

            double z = modulus_m3.Value;
            double fy = fy_MPa.Value;
            double mcr = mcr_kNm.Value;
            if (!DirectionalAuditIsFinite(z) || !DirectionalAuditIsFinite(fy) ||
                !DirectionalAuditIsFinite(mcr) || z <= 0d || fy <= 0d || mcr <= 0d)
            {
                return null;
            }

            // The ratio is checked again because a very small Mcr can push the product past the
            // double range.
            double ratio = 1000.0 * z * fy / mcr;
            if (!DirectionalAuditIsFinite(ratio) || ratio <= 0d)
            {
                return null;
            }

            return Math.Sqrt(ratio);
        }

        /// <summary>
        /// Returns the largest finite value among the arguments, skipping nulls, NaN and
        /// infinities. It returns null when nothing qualifies or when the array itself is null.
        /// </summary>
        private static double? DirectionalAuditMaximum(params double?[] values)
        {
            double? max = null;
            if (values == null)
            {
                return null;
            }

            for (int i = 0; i < values.Length; i++)
            {
                if (!values[i].HasValue)
                {
                    continue;
                }

                double value = values[i].Value;
                if (double.IsNaN(value) || double.IsInfinity(value))
                {
                    continue;
                }

                if (!max.HasValue || value > max.Value)
                {
                    max = value;
                }
            }

            return max;
        }

        /// <summary>
        /// Joins the non-blank notes, trimmed, with ' | ' and drops duplicates that are identical
        /// after trimming; for example ('A', ' A ') gives 'A'. Input that is all blank gives null
        /// rather than an empty string.
        /// </summary>
        private static string DirectionalAuditCombineNotes(params string[] values)
        {
            if (values == null)
            {
                return null;
            }

            string[] distinct = values
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToArray();

            return distinct.Length == 0 ? null : string.Join(" | ", distinct);
        }

        /// <summary>
        /// Calls a method on this window without supplied arguments. Methods that do have
        /// parameters can still match, receiving the defaults described in
        /// DirectionalAuditTryInvokeMethod.
        /// </summary>
        private bool DirectionalAuditInvokeNoArg(
            string[] methodNames,
            out object result,
            out string error)
        {
            return DirectionalAuditTryInvokeMethod(
                this,
                methodNames,
                new object[0],
                out result,
                out error);
        }

        /// <summary>
        /// Calls the first method on target whose name matches a candidate and whose parameters
        /// accept the supplied arguments. Names are tried in order, and for each name every
        /// overload found by reflection is tried. It returns true after the first invocation that
        /// does not throw, with result holding its return value, which is null for void methods.
        /// Otherwise it returns false, with error set to the last exception message or to a
        /// not-found message listing the names.
        /// </summary>
        private static bool DirectionalAuditTryInvokeMethod(
            object target,
            string[] methodNames,
            object[] suppliedArguments,
            out object result,
            out string error)
        {
            result = null;
            error = null;
            if (target == null)
            {
                error = "Target is null.";
                return false;
            }

            suppliedArguments = suppliedArguments ?? new object[0];
            // The search covers public and non-public, instance and static methods of the runtime
            // type, so private methods declared on the window class itself are found.
            MethodInfo[] methods =
                target.GetType().GetMethods(
                    BindingFlags.Instance |
                    BindingFlags.Static |
                    BindingFlags.Public |
                    BindingFlags.NonPublic);

            Exception lastException = null;
            // A null methodNames array is treated as empty, which leads straight to the not-found
            // message.
            for (int m = 0; m < (methodNames ?? new string[0]).Length; m++)
            {
                string wantedName = methodNames[m];
                if (string.IsNullOrWhiteSpace(wantedName))
                {
                    continue;
                }

                for (int index = 0; index < methods.Length; index++)
                {
                    MethodInfo method = methods[index];
                    if (method == null)
                    {
                        continue;
                    }

                    if (!string.Equals(method.Name, wantedName, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    ParameterInfo[] parameters = method.GetParameters();
                    // A method with fewer parameters than supplied arguments cannot take them all
                    // and is skipped. One with more parameters is allowed, and its extra
                    // parameters are padded.
                    if (parameters.Length < suppliedArguments.Length)
                    {
                        continue;
                    }

                    object[] args = new object[parameters.Length];
                    bool canUse = true;
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        if (i < suppliedArguments.Length)
                        {
                            object converted;
                            // An argument that cannot be converted to the parameter type rules out
                            // only this overload; the search moves on to the next one.
                            if (!DirectionalAuditTryConvertArgument(
                                    suppliedArguments[i],
                                    parameters[i].ParameterType,
                                    out converted))
                            {
                                canUse = false;
                                break;
                            }
                            args[i] = converted;
                        }
                        else if (parameters[i].HasDefaultValue)
                        {
                            args[i] = parameters[i].DefaultValue;
                        }
                        else if (parameters[i].ParameterType == typeof(bool))
                        {
                            args[i] = false;
                        }
                        else if (parameters[i].ParameterType.IsValueType)
                        {
                            args[i] = Activator.CreateInstance(parameters[i].ParameterType);
                        }
                        else
                        {
                            args[i] = null;
                        }
                    }

                    if (!canUse)
                    {
                        continue;
                    }

                    try
                    {
                        // Static methods are invoked without an instance. A method that throws
                        // does not stop the search: its exception, unwrapped from
                        // TargetInvocationException, is kept and the next overload or name is
                        // tried.
                        result = method.Invoke(method.IsStatic ? null : target, args);
                        return true;
                    }
                    catch (TargetInvocationException tie)
                    {
                        lastException = tie.InnerException ?? tie;
                    }
                    catch (Exception ex)
                    {
                        lastException = ex;
                    }
                }
            }

            // Only the last failure's message is reported, so exceptions from earlier overloads or
            // names are not visible to the caller.
            error = lastException != null
                ? lastException.Message
                : "Compatible method was not found: " + string.Join(", ", methodNames ?? new string[0]);
            return false;
        }
    }
}
