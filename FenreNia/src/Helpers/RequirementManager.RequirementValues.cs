/*
 * Formats a requirement's fields and its verification methods into separator-delimited strings,
 * and finds a requirement group by id in a specification's group tree. The Get...Value methods
 * that take a Requirements walk every verification method and append one separator-closed segment
 * per method to a text string and to a string of update ticks, so both keep the same number of
 * fields. The GetUpdate... variants do the same for a single VerificationMethod and also return
 * its id. Component names come from RalbedorCacheManager.GetComponent.
 * RequirementValuesBeforeImage and RequirementValuesAfterImage read numeric flags at fixed
 * positions in a token array to choose which fields to emit and whether the layout is for a table.
 */
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.Linq;
using FenreNia.ViewModel;
using Ralbedor.DataAccess.Domain;
using Ralbedor.DataAccess;
using System.Windows.Controls;
using System.Windows;
using SWF = System.Windows.Forms;
using System.Windows.Media.Effects;
using System.Resources;

namespace FenreNia.Helpers
{
    public partial class RequirementManager
    {
        /// <summary>
        /// Builds the tag field: each tag in double quotes, joined by ", ", with "Tags: " in front
        /// outside a table, then the separator. For tags a and b, isTable false and separator "\n",
        /// the result is "Tags: "a", "b"" followed by the newline.
        /// </summary>
        private static string GetTagsValue(Requirements requirement, bool isTable, string separator = "")
        {
            string tagValue = "";
            string tag = string.Empty;
            // A null tag list is handled like an empty one, so no label and no quoted text are
            // produced.
            if (requirement.tags != null && requirement.tags.Count > 0)
            {
                foreach (string reqtag in requirement.tags)
                {
                    // The comma is placed by comparing each tag's text with the text of the first
                    // tag.
                    if (reqtag != requirement.tags.First())
                    {
                        tag += ", ";
                    }
                    tag += "\"" + reqtag + "\"";
                }
                // The label is added only when at least one tag exists, so outside a table a
                // requirement without tags yields an empty string.
                if (!isTable)
                {
                    tagValue += "Tags: ";
                }
            }
            if (!string.IsNullOrWhiteSpace(tag))
            {
                tagValue += tag + separator;
            }
            else if (isTable)
            {
                // In a table an empty tag list still emits a blank and the separator, so the cells
                // after it in the row do not shift left.
                tagValue += " " + separator;
            }
            return tagValue;

        }

        /// <summary>
        /// Formats one verification method as its name and/or abbreviation, as chosen by
        /// IncludeMethods and IncludeMethodsAbb for the tag, joined by " - " when both are written.
        /// With name "Test", abbreviation "T", both selected and the default separator, Values is
        /// "Test - T\t", Updates is the update time in ticks plus "\t", and Ids is the id plus
        /// "\t".
        /// </summary>
        private static VerificationUpdateInfo GetUpdateMethodsValue(VerificationMethod verificationMethod, string tag, string seprator = "\t")
        {
            string methodValue = "";
            string updatesForMethods = "";
            string idsForMethods = "";
            if (verificationMethod.method != null && IncludeMethods(tag))
            {
                methodValue += verificationMethod.method.name;
            }
            if (IncludeMethodsAbb(tag) && verificationMethod.method != null)
            {
                // The dash goes in only when a name was written just before, so an abbreviation on
                // its own has no leading " - ".
                if (!string.IsNullOrEmpty(methodValue))
                {
                    methodValue += " - ";
                }
                methodValue += verificationMethod.method.abbr;
            }
            // Values, Updates and Ids each end with one separator even when no text was produced,
            // so segments from several methods can be split back into lists of equal length.
            updatesForMethods += verificationMethod.updated.Ticks.ToString() + seprator;
            methodValue += seprator;
            idsForMethods += verificationMethod.id.ToString() + seprator;
            return new VerificationUpdateInfo { Values = methodValue, Updates = updatesForMethods, Ids = idsForMethods };
        }
        /// <summary>
        /// Joins the names of one method's components with two spaces between names. Each name is
        /// looked up by component id in the cached component list.
        /// </summary>
        private static VerificationUpdateInfo GetUpdateComponentsValue(VerificationMethod verificationMethod, string tag, string seprator = "\t")
        {
            List<ComponentDetail> components = RalbedorCacheManager.GetComponent();
            string componentValue = "";
            string updatesForComponents = "";
            string idsForMethods = "";
            // When the cache is null or empty no names are written, but the separator, the ticks
            // and the id are still emitted.
            if (components != null && components.Count > 0)
            {
                foreach (Verification component in verificationMethod.component_vms)
                {
                    // The gap is chosen by position: every entry after the first in component_vms
                    // gets two spaces before its name, provided its detail is found.
                    bool includeComma = !(component.id == verificationMethod.component_vms.First().id);
                    // Find returns null for an id with no cached detail, and that component is
                    // skipped along with its gap.
                    ComponentDetail comp = components.Find(c => c.ID == component.component);
                    if (comp != null)
                    {
                        if (includeComma)
                        {
                            componentValue += "  ";
                        }
                        componentValue += comp.Name;
                    }
                }
            }
            updatesForComponents += verificationMethod.updated.Ticks.ToString() + seprator;
            componentValue += seprator;
            // Ids here is the id alone, without the separator that the other GetUpdate methods
            // append.
            idsForMethods += verificationMethod.id.ToString();
            return new VerificationUpdateInfo { Values = componentValue, Updates = updatesForComponents, Ids = idsForMethods };
        }

        /// <summary>
        /// Joins the status of every component of one method with two spaces. A null status adds
        /// only its gap, because string concatenation treats null as empty.
        /// </summary>
        private static VerificationUpdateInfo GetUpdateStatusValue(VerificationMethod verificationMethod, string tag, string seprator = "\t")
        {
            string statusValue = "";
            string updatesForStatuses = "";
            string idsForMethods = "";
            // An empty component_vms leaves Values holding just the separator.
            foreach (Verification component in verificationMethod.component_vms)
            {
                bool includeComma = !(component.id == verificationMethod.component_vms.First().id);
                if (includeComma)
                {
                    statusValue += "  ";
                }
                statusValue += component.status;
            }
            updatesForStatuses += verificationMethod.updated.Ticks.ToString() + seprator;
            statusValue += seprator;
            idsForMethods += verificationMethod.id.ToString() + seprator;
            return new VerificationUpdateInfo { Values = statusValue, Updates = updatesForStatuses, Ids = idsForMethods };
        }

        /// <summary>
        /// Uses the same layout as GetUpdateStatusValue, taking each component's
        /// closeout_reference.
        /// </summary>
        private static VerificationUpdateInfo GetUpdateCloseoutValue(VerificationMethod verificationMethod, string tag, string seprator = "\t")
        {
            string closeoutValue = "";
            string updatesForCloseouts = "";
            string idsForMethods = "";
            foreach (Verification component in verificationMethod.component_vms)
            {
                bool includeComma = !(component.id == verificationMethod.component_vms.First().id);
                if (includeComma)
                {
                    closeoutValue += "  ";
                }
                closeoutValue += component.closeout_reference;
            }
            updatesForCloseouts += verificationMethod.updated.Ticks.ToString() + seprator;
            closeoutValue += seprator;
            idsForMethods += verificationMethod.id.ToString() + seprator;
            return new VerificationUpdateInfo { Values = closeoutValue, Updates = updatesForCloseouts, Ids = idsForMethods };
        }

        /// <summary>
        /// Uses the same layout as GetUpdateStatusValue, taking each component's comment.
        /// </summary>
        private static VerificationUpdateInfo GetUpdateVeriCommentValue(VerificationMethod verificationMethod, string tag, string seprator = "\t")
        {
            string veriCmntValue = "";
            string updatesForVeriCmnts = "";
            string idsForMethods = "";
            foreach (Verification component in verificationMethod.component_vms)
            {
                bool includeComma = !(component.id == verificationMethod.component_vms.First().id);
                if (includeComma)
                {
                    veriCmntValue += "  ";
                }
                veriCmntValue += component.comment;
            }
            updatesForVeriCmnts += verificationMethod.updated.Ticks.ToString() + seprator;
            veriCmntValue += seprator;
            idsForMethods += verificationMethod.id.ToString() + seprator;
            return new VerificationUpdateInfo { Values = veriCmntValue, Updates = updatesForVeriCmnts, Ids = idsForMethods };
        }

        /// <summary>
        /// Uses the same layout as GetUpdateStatusValue, taking each component's
        /// compliance_comment.
        /// </summary>
        private static VerificationUpdateInfo GetUpdateComplianceCmntValue(VerificationMethod verificationMethod, string tag, string seprator = "\t")
        {
            string complianceCmntValue = "";
            string updatesForComplianceCmnts = "";
            string idsForMethods = "";
            foreach (Verification component in verificationMethod.component_vms)
            {
                bool includeComma = !(component.id == verificationMethod.component_vms.First().id);
                if (includeComma)
                {
                    complianceCmntValue += "  ";
                }
                complianceCmntValue += component.compliance_comment;
            }
            updatesForComplianceCmnts += verificationMethod.updated.Ticks.ToString() + seprator;
            complianceCmntValue += seprator;
            idsForMethods += verificationMethod.id.ToString() + seprator;
            return new VerificationUpdateInfo { Values = complianceCmntValue, Updates = updatesForComplianceCmnts, Ids = idsForMethods };
        }
        /// <summary>
        /// Uses the same layout as GetUpdateStatusValue, taking each component's
        /// compliance_statement.
        /// </summary>
        private static VerificationUpdateInfo GetUpdateComplianceValue(VerificationMethod verificationMethod, string tag, string seprator = "\t")
        {
            string complianceValue = "";
            string updatesForCompliance = "";
            string idsForMethods = "";
            foreach (Verification component in verificationMethod.component_vms)
            {
                bool includeComma = !(component.id == verificationMethod.component_vms.First().id);
                if (includeComma)
                {
                    complianceValue += "  ";
                }
                complianceValue += component.compliance_statement;
            }
            updatesForCompliance += verificationMethod.updated.Ticks.ToString() + seprator;
            complianceValue += seprator;
            idsForMethods += verificationMethod.id.ToString() + seprator;
            return new VerificationUpdateInfo { Values = complianceValue, Updates = updatesForCompliance, Ids = idsForMethods };
        }
        /// <summary>
        /// Concatenates one segment for each verification method of the requirement, in list order
        /// and closed by the separator, plus one ticks entry per method in updates. Two methods,
        /// Analysis/A and Test/T, with names and abbreviations selected give data "Analysis -
        /// A\tTest - T\t" and updates holding two tick values, each followed by "\t".
        /// </summary>
        private static RequirementUpdateInfo GetMethodsValue(Requirements requirement, string tag, string seprator = "\t")
        {
            string methodValue = "";
            string updatesForMethods = "";
            foreach (VerificationMethod verificationMethod in requirement.verification_methods)
            {
                if (verificationMethod.method != null && IncludeMethods(tag))
                {
                    methodValue += verificationMethod.method.name;
                }
                if (IncludeMethodsAbb(tag) && verificationMethod.method != null)
                {
                    // methodValue accumulates across methods, so " - " goes before the abbreviation
                    // only when this method's name was written.
                    if (IncludeMethods(tag) && !string.IsNullOrEmpty(verificationMethod.method.name))
                    {
                        methodValue += " - ";
                    }
                    methodValue += verificationMethod.method.abbr;
                }
                // Ticks are added for every method, even one that wrote no name or abbreviation,
                // so data and updates always hold the same number of separators.
                updatesForMethods += verificationMethod.updated.Ticks.ToString() + seprator;
                methodValue += seprator;
            }
            return new RequirementUpdateInfo { data = methodValue, updates = updatesForMethods };
        }
        /// <summary>
        /// Uses the same per-method layout as GetMethodsValue. Each method's component names come
        /// from the cache and are joined by ", ". Components X and Y under one method and Z under
        /// another give "X, Y\tZ\t".
        /// </summary>
        private static RequirementUpdateInfo GetComponentsValue(Requirements requirement, string tag, string seprator = "\t")
        {
            List<ComponentDetail> components = RalbedorCacheManager.GetComponent();
            string componentValue = "";
            string updatesForComponents = "";
            foreach (VerificationMethod verificationMethod in requirement.verification_methods)
            {
                // The cache check is made per method. With no cached components, every method
                // still contributes an empty segment and its ticks.
                if (components != null && components.Count > 0)
                {
                    foreach (Verification component in verificationMethod.component_vms)
                    {
                        bool includeComma = !(component.id == verificationMethod.component_vms.First().id);
                        ComponentDetail comp = components.Find(c => c.ID == component.component);
                        if (comp != null)
                        {
                            if (includeComma)
                            {
                                componentValue += ", ";
                            }
                            componentValue += comp.Name;
                        }
                    }
                }
                updatesForComponents += verificationMethod.updated.Ticks.ToString() + seprator;
                componentValue += seprator;
            }
            return new RequirementUpdateInfo { data = componentValue, updates = updatesForComponents };
        }

        /// <summary>
        /// Works like GetComponentsValue, but each method's names are first collected into their
        /// own list and then optionally wrapped in brackets. Components X and Y, then Z, give "[X,
        /// Y]\t[Z]\t". A method with no matching components gives "[]\t".
        /// </summary>
        private static RequirementUpdateInfo GetComponentsValueWithSquareBrackets(Requirements requirement, string tag, string seprator = "\t", bool wrapSquareBrackets = true)
        {
            List<ComponentDetail> components = RalbedorCacheManager.GetComponent();
            string componentValue = "";
            string updatesForComponents = "";
            foreach (VerificationMethod verificationMethod in requirement.verification_methods)
            {
                string listOfSubComponentsInMethod = "";
                if (components != null && components.Count > 0)
                {
                    foreach (Verification component in verificationMethod.component_vms)
                    {
                        bool includeComma = !(component.id == verificationMethod.component_vms.First().id);
                        ComponentDetail comp = components.Find(c => c.ID == component.component);
                        if (comp != null)
                        {
                            if (includeComma)
                            {
                                // The list's length is checked as well as the position, so no
                                // leading ", " appears when the first component had no cached
                                // detail. With X missing and Y and Z found, the list is "Y, Z".
                                listOfSubComponentsInMethod += listOfSubComponentsInMethod.Length > 0 ? ", " : "";
                            }
                            listOfSubComponentsInMethod += comp.Name;
                        }
                    }
                }
                // Brackets and separator are added even for an empty list, which keeps exactly one
                // segment per method.
                componentValue += (wrapSquareBrackets ? "[" : "") + listOfSubComponentsInMethod + (wrapSquareBrackets ? "]" : "") + seprator;
                updatesForComponents += verificationMethod.updated.Ticks.ToString() + seprator;
            }
            return new RequirementUpdateInfo { data = componentValue, updates = updatesForComponents };
        }

        /// <summary>
        /// Joins each method's component statuses with two spaces, giving one separator-closed
        /// segment and one ticks entry per method.
        /// </summary>
        private static RequirementUpdateInfo GetStatusValue(Requirements requirement, string tag, string seprator = "\t")
        {
            string statusValue = "";
            string updatesForStatuses = "";
            foreach (VerificationMethod verificationMethod in requirement.verification_methods)
            {
                foreach (Verification component in verificationMethod.component_vms)
                {
                    bool includeComma = !(component.id == verificationMethod.component_vms.First().id);
                    if (includeComma)
                    {
                        statusValue += "  ";
                    }
                    statusValue += component.status;
                }
                updatesForStatuses += verificationMethod.updated.Ticks.ToString() + seprator;
                statusValue += seprator;
            }
            return new RequirementUpdateInfo { data = statusValue, updates = updatesForStatuses };
        }

        /// <summary>
        /// Joins each method's statuses with ", " inside its segment and optionally wraps the
        /// segment in brackets. Statuses "Open" and "Closed" under one method give "[Open,
        /// Closed]\t".
        /// </summary>
        private static RequirementUpdateInfo GetStatusValueWithSquareBrackets(Requirements requirement, string tag, string seprator = "\t", bool wrapSquareBrackets = true)
        {
            string statusValue = "";
            string updatesForStatuses = "";
            foreach (VerificationMethod verificationMethod in requirement.verification_methods)
            {
                string listOfStatusesInMethod = "";
                foreach (Verification component in verificationMethod.component_vms)
                {
                    bool includeComma = !(component.id == verificationMethod.component_vms.First().id);
                    if (includeComma)
                    {
                        // The comma depends on the text already collected, so an empty or null
                        // status at the front does not produce a leading ", ".
                        listOfStatusesInMethod += listOfStatusesInMethod.Length > 0 ? ", " : "";
                    }
                    listOfStatusesInMethod += component.status;
                }
                updatesForStatuses += verificationMethod.updated.Ticks.ToString() + seprator;
                statusValue += (wrapSquareBrackets ? "[" : "") + listOfStatusesInMethod + (wrapSquareBrackets ? "]" : "") + seprator;
            }
            return new RequirementUpdateInfo { data = statusValue, updates = updatesForStatuses };
        }

        /// <summary>
        /// Despite its name, this method adds no brackets. Its output is the same as
        /// GetCloseoutValue's: closeout references joined by two spaces within each method's
        /// segment.
        /// </summary>
        private static RequirementUpdateInfo GetCloseoutValueWithSquareBrackets(Requirements requirement, string tag, string seprator = "\t")
        {
            string closeoutValue = "";
            string updatesForCloseouts = "";
            foreach (VerificationMethod verificationMethod in requirement.verification_methods)
            {
                foreach (Verification component in verificationMethod.component_vms)
                {
                    bool includeComma = !(component.id == verificationMethod.component_vms.First().id);
                    if (includeComma)
                    {
                        closeoutValue += "  ";
                    }
                    closeoutValue += component.closeout_reference;
                }
                updatesForCloseouts += verificationMethod.updated.Ticks.ToString() + seprator;
                closeoutValue += seprator;
            }
            return new RequirementUpdateInfo { data = closeoutValue, updates = updatesForCloseouts };
        }

        /// <summary>
        /// Joins each method's closeout references with two spaces, giving one segment and one
        /// ticks entry per method.
        /// </summary>
        private static RequirementUpdateInfo GetCloseoutValue(Requirements requirement, string tag, string seprator = "\t")
        {
            string closeoutValue = "";
            string updatesForCloseouts = "";
            foreach (VerificationMethod verificationMethod in requirement.verification_methods)
            {
                foreach (Verification component in verificationMethod.component_vms)
                {
                    bool includeComma = !(component.id == verificationMethod.component_vms.First().id);
                    if (includeComma)
                    {
                        closeoutValue += "  ";
                    }
                    closeoutValue += component.closeout_reference;
                }
                updatesForCloseouts += verificationMethod.updated.Ticks.ToString() + seprator;
                closeoutValue += seprator;
            }
            return new RequirementUpdateInfo { data = closeoutValue, updates = updatesForCloseouts };
        }

        /// <summary>
        /// Joins each method's verification comments with two spaces, giving one segment and one
        /// ticks entry per method.
        /// </summary>
        private static RequirementUpdateInfo GetVeriCommentValue(Requirements requirement, string tag, string seprator = "\t")
        {
            string veriCmntValue = "";
            string updatesForVeriCmnts = "";
            foreach (VerificationMethod verificationMethod in requirement.verification_methods)
            {
                foreach (Verification component in verificationMethod.component_vms)
                {
                    bool includeComma = !(component.id == verificationMethod.component_vms.First().id);
                    if (includeComma)
                    {
                        veriCmntValue += "  ";
                    }
                    veriCmntValue += component.comment;
                }
                updatesForVeriCmnts += verificationMethod.updated.Ticks.ToString() + seprator;
                veriCmntValue += seprator;
            }
            return new RequirementUpdateInfo { data = veriCmntValue, updates = updatesForVeriCmnts };
        }

        /// <summary>
        /// Joins each method's verification comments with ", " and optionally wraps them in
        /// brackets, giving one segment per method. A leading empty comment does not cause a
        /// leading comma.
        /// </summary>
        private static RequirementUpdateInfo GetVeriCommentValueWithSquareBrackets(Requirements requirement, string tag, string seprator = "\t", bool wrapSquareBrackets = true)
        {
            string veriCmntValue = "";
            string updatesForVeriCmnts = "";
            foreach (VerificationMethod verificationMethod in requirement.verification_methods)
            {
                string listOfVeriCommentsInMethod = "";
                foreach (Verification component in verificationMethod.component_vms)
                {
                    bool includeComma = !(component.id == verificationMethod.component_vms.First().id);
                    if (includeComma)
                    {
                        listOfVeriCommentsInMethod += listOfVeriCommentsInMethod.Length > 0 ? ", " : "";
                    }
                    listOfVeriCommentsInMethod += component.comment;
                }
                updatesForVeriCmnts += verificationMethod.updated.Ticks.ToString() + seprator;
                veriCmntValue += (wrapSquareBrackets ? "[" : "") + listOfVeriCommentsInMethod + (wrapSquareBrackets ? "]" : "") + seprator;
            }
            return new RequirementUpdateInfo { data = veriCmntValue, updates = updatesForVeriCmnts };
        }

        /// <summary>
        /// Joins each method's compliance comments with two spaces, giving one segment and one
        /// ticks entry per method.
        /// </summary>
        private static RequirementUpdateInfo GetComplianceCmntValue(Requirements requirement, string tag, string seprator = "\t")
        {
            string complianceCmntValue = "";
            string updatesForComplianceCmnts = "";
            foreach (VerificationMethod verificationMethod in requirement.verification_methods)
            {
                foreach (Verification component in verificationMethod.component_vms)
                {
                    bool includeComma = !(component.id == verificationMethod.component_vms.First().id);
                    if (includeComma)
                    {
                        complianceCmntValue += "  ";
                    }
                    complianceCmntValue += component.compliance_comment;
                }
                updatesForComplianceCmnts += verificationMethod.updated.Ticks.ToString() + seprator;
                complianceCmntValue += seprator;
            }
            return new RequirementUpdateInfo { data = complianceCmntValue, updates = updatesForComplianceCmnts };
        }

        /// <summary>
        /// Joins each method's compliance comments with ", " and optionally wraps them in brackets,
        /// giving one segment and one ticks entry per method.
        /// </summary>
        private static RequirementUpdateInfo GetComplianceCmtValueWithSquareBrackets(Requirements requirement, string tag, string seprator = "\t", bool wrapSquareBrackets = true)
        {
            string complianceCmntValue = "";
            string updatesForComplianceCmnts = "";
            foreach (VerificationMethod verificationMethod in requirement.verification_methods)
            {
                string listOfComplianceCommentsInMethod = "";
                foreach (Verification component in verificationMethod.component_vms)
                {
                    bool includeComma = !(component.id == verificationMethod.component_vms.First().id);
                    if (includeComma)
                    {
                        listOfComplianceCommentsInMethod += listOfComplianceCommentsInMethod.Length > 0 ? ", " : "";
                    }
                    listOfComplianceCommentsInMethod += component.compliance_comment;
                }
                updatesForComplianceCmnts += verificationMethod.updated.Ticks.ToString() + seprator;
                complianceCmntValue += (wrapSquareBrackets ? "[" : "") + listOfComplianceCommentsInMethod + (wrapSquareBrackets ? "]" : "") + seprator;
            }
            return new RequirementUpdateInfo { data = complianceCmntValue, updates = updatesForComplianceCmnts };
        }

        /// <summary>
        /// Joins each method's compliance statements with ", " and optionally wraps them in
        /// brackets. Two statements "Meets" and "Partial" give "[Meets, Partial]\t".
        /// </summary>
        private static RequirementUpdateInfo GetComplianceValueWithSquareBrackets(Requirements requirement, string tag, string seprator = "\t", bool wrapSquareBrackets = true)
        {
            string complianceValue = "";
            string updatesForCompliance = "";
            foreach (VerificationMethod verificationMethod in requirement.verification_methods)
            {
                string listOfCompliancesInMethod = "";
                foreach (Verification component in verificationMethod.component_vms)
                {
                    bool includeComma = !(component.id == verificationMethod.component_vms.First().id);
                    if (includeComma)
                    {
                        listOfCompliancesInMethod += listOfCompliancesInMethod.Length > 0 ? ", " : "";
                    }
                    listOfCompliancesInMethod += component.compliance_statement;
                }
                updatesForCompliance += verificationMethod.updated.Ticks.ToString() + seprator;
                complianceValue += (wrapSquareBrackets ? "[" : "") + listOfCompliancesInMethod + (wrapSquareBrackets ? "]" : "") + seprator;
            }
            return new RequirementUpdateInfo { data = complianceValue, updates = updatesForCompliance };
        }
        /// <summary>
        /// Joins each method's compliance statements with two spaces, giving one segment and one
        /// ticks entry per method.
        /// </summary>
        private static RequirementUpdateInfo GetComplianceValue(Requirements requirement, string tag, string seprator = "\t")
        {
            string complianceValue = "";
            string updatesForCompliance = "";
            foreach (VerificationMethod verificationMethod in requirement.verification_methods)
            {
                foreach (Verification component in verificationMethod.component_vms)
                {
                    bool includeComma = !(component.id == verificationMethod.component_vms.First().id);
                    if (includeComma)
                    {
                        complianceValue += "  ";
                    }
                    complianceValue += component.compliance_statement;
                }
                updatesForCompliance += verificationMethod.updated.Ticks.ToString() + seprator;
                complianceValue += seprator;
            }
            return new RequirementUpdateInfo { data = complianceValue, updates = updatesForCompliance };
        }

        /// <summary>
        /// Appends the fields that follow an image in a fixed order: parents, children, tags,
        /// created, last updated. Each field is enabled by a numeric flag at tagtokens 12 to 16,
        /// and tagtokens[4] says whether the output is for a table. The array therefore needs at
        /// least 17 entries. With tokens 12 and 14 set to "1" and the rest "0", only the parents
        /// and tags fields are written.
        /// </summary>
        private static string RequirementValuesAfterImage(string separator, Requirements requirement, string[] tagtokens)
        {
            string ExtendedTagValue = string.Empty;
            // Each flag is parsed as an integer and then converted to bool, so any nonzero number
            // means true. Text that is not a number makes Convert throw, so the whole call fails
            // rather than defaulting to false.
            bool isTable = Convert.ToBoolean(Convert.ToInt16(tagtokens[4]));
            var parents = Convert.ToBoolean(Convert.ToInt32(tagtokens[12]));
            if (parents)
            {
                ExtendedTagValue += GetParentsValue(requirement, isTable, separator);
            }

            var childrens = Convert.ToBoolean(Convert.ToInt32(tagtokens[13]));
            if (childrens)
            {
                ExtendedTagValue += GetChildrenValue(requirement, isTable, separator);
            }

            var tags = Convert.ToBoolean(Convert.ToInt32(tagtokens[14]));
            if (tags)
            {
                ExtendedTagValue += GetTagsValue(requirement, isTable, separator);
            }

            var created = Convert.ToBoolean(Convert.ToInt32(tagtokens[15]));
            if (created)
            {
                ExtendedTagValue += GetCreatedValue(requirement, isTable, separator);
            }

            var lastUpdated = Convert.ToBoolean(Convert.ToInt32(tagtokens[16]));
            if (lastUpdated)
            {
                ExtendedTagValue += GetLastUpdatedValue(requirement, isTable, separator);
            }
            return ExtendedTagValue;
        }

        /// <summary>
        /// Writes the fields that come before an image. The requirement text is written when
        /// tagtokens[9] is nonzero, and the rationale, taken from requirement.comment, when
        /// tagtokens[10] is nonzero. The array needs at least 11 entries.
        /// </summary>
        private static string RequirementValuesBeforeImage(string separator, Requirements requirement, string[] tagtokens)
        {
            string ExtendedTagValue = string.Empty;
            bool isTable = Convert.ToBoolean(Convert.ToInt16(tagtokens[4]));

            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[9])))
            {
                // The text is written even when it is empty, so this field always takes one
                // separator when enabled.
                ExtendedTagValue += requirement.text + separator;
            }
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[10])))
            {
                if (!string.IsNullOrEmpty(requirement.comment))
                {
                    // Outside a table the rationale is labelled, and an empty rationale is
                    // dropped; in a table an empty one stays as a blank cell. For comment "Safety"
                    // and separator "\n", the non-table output is "Rationale : Safety\n".
                    if (!isTable)
                    {
                        ExtendedTagValue += "Rationale : ";
                    }
                    ExtendedTagValue += requirement.comment + separator;
                }
                else if (isTable)
                {
                    ExtendedTagValue += " " + separator;
                }
            }
            return ExtendedTagValue;
        }
        /// <summary>
        /// Searches depth first through the child groups of each given group for the group with the
        /// given id and returns it. When nothing matches, it returns data as passed in. Only the
        /// ids inside ChildGroups are compared, never those of the groups in the list itself.
        /// </summary>
        public static GroupDetail findSection(List<GroupDetail> groups, int id, GroupDetail data)
        {
            var isFound = false;
            foreach (GroupDetail group in groups)
            {
                // Once a match is found directly among one group's children, the remaining groups
                // at this level are skipped. A match found deeper does not set isFound, so later
                // siblings are still searched and a later match would replace it.
                if (group.ChildGroups != null && !isFound)
                {
                    GroupDetail grp = group.ChildGroups.FirstOrDefault(w => w.ID == id);
                    if (grp == null)
                    {
                        // The recursive call receives the current data and returns it unchanged
                        // when it finds nothing, so an earlier result survives a fruitless search
                        // of a later branch.
                        data = findSection(group.ChildGroups, id, data);
                    }
                    else
                    {
                        isFound = true;
                        data = grp;
                    }
                }

            }
            return data;
        }
        /// <summary>
        /// Looks up group nodeID in the cached specification, first among its top-level
        /// RequirementGroups and then, through findSection, among their descendants.
        /// </summary>
        public static GroupDetail getSpecificationFromGroup(int specificationId, int nodeID)
        {
            List<GroupDetail> groups = RalbedorCacheManager.GetSpecification(specificationId).RequirementGroups;
            GroupDetail group = groups.FirstOrDefault(q => q.ID == nodeID);
            if (group == null)
            {
                // A fresh GroupDetail is passed as the fallback, so a nodeID found nowhere yields
                // an empty GroupDetail rather than null.
                GroupDetail groupData = new GroupDetail();
                group = findSection(groups, nodeID, groupData);
            }

            return group;
        }
    }
}
