/*
 * Tests the static helpers of RequirementManager. Private helpers are reached through Call, and
 * public ones are called directly. Most tests build colon-joined tags and check which position
 * holds which value, and what the layout and field readers return for that tag. The other tests
 * build Word documents, content controls and tables, then check separators, table headers, table
 * Descr segments and cell contents. Tag building reads the static ThisAddIn.UserIdentifier, so
 * tests set it first and the class runs in the non-parallel "UserIdentifier" collection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FenreNia.Helpers;
using FenreNia.ViewModel;
using Ralbedor.DataAccess.Domain;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

namespace FenreNia.Tests
{
    /// <summary>
    /// Runs alone, as the tags end in the static user identifier that other tests set too.
    /// </summary>
    [CollectionDefinition("UserIdentifier", DisableParallelization = true)]
    public class UserIdentifierCollection
    {
    }

    /// <summary>
    /// The rules the requirement, specification and section updates rest on. The updates
    /// themselves reach RalbedorHelper, which Mono cannot load, so they are not run here.
    /// </summary>
    [Collection("UserIdentifier")]
    public class RequirementManagerTests
    {
        private static T Call<T>(string name, params object[] args)
        {
            MethodInfo method = typeof(RequirementManager).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
            // A generic helper is closed over the runtime type of its second argument, so that
            // argument must not be null for generic helpers.
            if (method.IsGenericMethodDefinition)
            {
                method = method.MakeGenericMethod(args[1].GetType());
            }
            return (T)method.Invoke(null, args);
        }

        /// <summary>
        /// The twenty private per-field readers. Where keeps this array's order, so every expected
        /// list of fields must follow it.
        /// </summary>
        private static readonly string[] FieldReaders =
        {
            "IncludeSpecification", "IncludeSection", "IncludeIdentifier", "IncludeTitle", "IncludeText", "IncludeRationale",
            "IncludeImage", "IncludeParents", "IncludeChildren", "IncludeTags", "IncludeCreated", "IncludeUpdate", "IncludeMethods",
            "IncludeMethodsAbb", "IncludeComponents", "IncludeCloseOut", "IncludeStatus", "IncludeVeriComment", "IncludeCompliance",
            "IncludeComplianceCmnt",
        };

        [Fact]
        public void TagsAreReadBackByTheLayoutAndFieldReaders()
        {
            // The tag's last part comes from this static, so it has to be set before any tag is
            // built.
            ThisAddIn.UserIdentifier = "ann@example";
            // Table layout; identifier, text, specification, updated and status shown; apply to
            // all; template 3.
            string tag = RequirementManager.GetRequirementTag(7, false, false, true, true, false, true, false, false, true, false,
                false, false, false, false, true, false, false, false, false, true, false, false, false, false, false, true, true, 3);
            // The identifier has no colon, so it stays a single part after the split.
            string[] parts = tag.Split(':');

            // Index 1 holds the id 7, index 27 the apply-to-all flag, index 29 the template number
            // 3, and index 30 the user identifier.
            Assert.Equal(31, parts.Length);
            Assert.Equal(new[] { "7", "1", "3", "ann@example" }, new[] { parts[1], parts[27], parts[29], parts[30] });
            // The layout readers take the whole tag string. With a template number set, IsTemplate
            // is true alongside IsTable.
            Assert.Equal(new[] { true, true, false, false },
                new[] { "IsTable", "IsTemplate", "IsList", "IsInline" }.Select(r => Call<bool>(r, tag)));
            // Only the five fields passed as true read back true; all fifteen other readers give
            // false.
            Assert.Equal(new[] { "IncludeSpecification", "IncludeIdentifier", "IncludeText", "IncludeUpdate", "IncludeStatus" },
                FieldReaders.Where(r => Call<bool>(r, tag)));

            // Specifications and sections never write inline or apply-to-all; a section carries
            // its specification before the user identifier.
            string section = RequirementManager.GetSectionTag(4, true, false, true, false, false, false, false, false, false, false,
                false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, 0, 9);
            // A section tag has 32 parts: its specification id, 9, sits at index 30, ahead of the
            // user identifier at 31.
            string[] sectionParts = section.Split(':');
            Assert.Equal(new[] { "0", "1", "0", "9", "ann@example" },
                new[] { sectionParts[2], sectionParts[3], sectionParts[27], sectionParts[30], sectionParts[31] });
            Assert.Equal(new[] { "IncludeIdentifier" }, FieldReaders.Where(r => Call<bool>(r, section)));
        }

        [Fact]
        public void ChildAndSeparatorTagsNameTheirRequirementAndField()
        {
            // Built from an updated date, a field name, an int and the requirement id 12.
            string child = RequirementManager.GetChildCCTag(new System.DateTime(2020, 1, 1), "title", 1, 12);
            string separator = RequirementManager.GetSeperatorCCTag("\u200B", "title", 12);
            string outer = RequirementManager.GetRequirementTag(12, false, true, false, true, false, true, false, false, false, false,
                false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, 0);

            // The child and separator checks exclude each other.
            Assert.True(RequirementManager.IsChildContentControl(child) && !RequirementManager.IsSeparatorCC(child));
            Assert.True(RequirementManager.IsSeparatorCC(separator) && !RequirementManager.IsChildContentControl(separator));
            // An outer requirement tag matches neither check.
            Assert.False(RequirementManager.IsChildContentControl(outer) || RequirementManager.IsSeparatorCC(outer));
            Assert.Equal(new[] { 12, 12 }, new[] { RequirementManager.GetReqIdFromChildTag(child), RequirementManager.GetReqIdFromSeparatorTag(separator) });
            // GetFieldFromTag reads the field name from both tag shapes.
            Assert.Equal(new[] { "title", "title" }, new[] { Call<string>("GetFieldFromTag", child), Call<string>("GetFieldFromTag", separator) });
        }

        [Fact]
        public void OnlyAFieldWithTextGetsABreakAfterIt()
        {
            var document = new Word.Document();
            var requirement = new Requirements { id = 12, identifier = "R-1", text = "Text", updated = new System.DateTime(2020, 1, 1) };

            // A single requirement's fields: the title starts empty, and the text never gets a break.
            Call<Word.Range>("AddFields", document, document.Range(0, 0), requirement, true);

            // Keyed by tag part 2, the field name. ToDictionary throws if two separators name the
            // same field.
            var separators = document.ContentControls.Cast<Word.ContentControl>().Where(c => RequirementManager.IsSeparatorCC(c.Tag))
                .ToDictionary(c => c.Tag.Split(':')[2], c => c.Range.Text);
            // Only identifier has text, so only its separator holds the zero-width space followed
            // by a vertical tab (a Word line break). The empty title and the text get the bare
            // zero-width space.
            Assert.Equal(new[] { "\u200B\v", "\u200B", "\u200B" }, new[] { separators["identifier"], separators["title"], separators["text"] });
        }

        [Fact]
        public void RequirementIdsComeDirectFirstThenGroupsDeepestFirst()
        {
            var inner = new GroupDetail { ID = 2, Requirements = new List<RequirementDetail> { new RequirementDetail { ID = 5 } } };
            var outer = new GroupDetail
            {
                ID = 1,
                ChildGroups = new List<GroupDetail> { inner },
                Requirements = new List<RequirementDetail> { new RequirementDetail { ID = 3 } },
            };
            var specification = new SpecificationDetail
            {
                Requirements = new List<RequirementDetail> { new RequirementDetail { ID = 1 }, new RequirementDetail { ID = 2 } },
                RequirementGroups = new List<GroupDetail> { outer },
            };

            // For the specification, its direct requirements 1 and 2 come first; then within group
            // 1, child group 2's requirement 5 comes before group 1's own 3.
            Assert.Equal(new[] { 1, 2, 5, 3 }, RequirementManager.GetRequirementIdsSpecification(specification));
            // For a section, the group's own requirement 3 comes before its child group's 5.
            Assert.Equal(new[] { 3, 5 }, RequirementManager.GetRequirementIdsSection(outer));
            // A group with no requirement or child lists yields an empty result rather than
            // throwing.
            Assert.Empty(RequirementManager.GetRequirementIdsSection(new GroupDetail()));
        }

        [Fact]
        public void MethodsFieldJoinsEachMethodsNameAndAbbreviation()
        {
            var requirement = new Requirements
            {
                verification_methods = new List<VerificationMethod>
                {
                    new VerificationMethod { id = 1, method = new Method { name = "Test", abbr = "T" } },
                    new VerificationMethod { id = 2, method = new Method { name = "Analysis", abbr = "A" } },
                },
            };
            // Positions 17 and 18 of the outer tag: method names, abbreviations.
            System.Func<string, string> methods = flags => Call<RequirementUpdateInfo>("GetMethodsValue", requirement,
                string.Join(":", Enumerable.Repeat("0", 17)) + ":" + flags + ":0", ", ").data;

            // Both flags set give "name - abbr" per method, each followed by the separator, the
            // last one included.
            Assert.Equal("Test - T, Analysis - A, ", methods("1:1"));
            Assert.Equal("T, A, ", methods("0:1"));
            Assert.Equal("Test, Analysis, ", methods("1:0"));

            // The list field drops only the trailing separator and space, never the last method.
            requirement.verification_methods[1].method.name = "Analysis ";
            // The input ends "Analysis , ", and the trailing space before the separator is dropped
            // too, leaving "Analysis".
            Assert.Equal("Methods: Test, Analysis", Call<string>("RemoveSeparatorAtEnd", "Methods: " + methods("1:0"), ", "));
        }

        [Fact]
        public void TableColumnsAndDescrAreFoundByTheRefresh()
        {
            ThisAddIn.UserIdentifier = "ann@example";
            // Section, identifier, text, updated; methods, status and closeout reference.
            string[] tag = RequirementManager.GetSpecificationTag(3, false, true, true, false, true, false, false, false, true, false,
                false, false, false, true, true, false, false, true, true, false, false, false, false, false, false, 0).Split(':');
            // Both header builders end each header with a tab. The verification headers are
            // appended after the plain ones.
            string headers = Call<string>("GetTableHeads", tag, true) + Call<string>("GetHeadersForVerificationTable", null, tag, true);
            Assert.Equal("Section\tIdentifier\tText\tUpdated\tMethods\tStatus\tCloseout Reference\t", headers);
            // A requirement without verification methods gets empty verification cells.
            Assert.Equal("", Call<string>("GetValuesForVerificationTable2", new Requirements(), tag, ", \t"));
            // Passing false leaves out the Section column, keeping only the requirement's own
            // fields.
            Assert.Equal("Identifier\tText\tUpdated\t", Call<string>("GetTableHeads", tag, false));

            var document = new Word.Document();
            // As after a field control: the table text goes one past the range, into an empty line.
            document.Range(0, 0).Text = "Spec\r\r";
            // Position 4 is the first paragraph mark after "Spec". The first tab-separated row
            // becomes the header row, and the second row holds the values.
            Word.Table table = Call<Word.Table>("InsertRequirementsTableInRange", document.Range(4, 4), document,
                headers + "S\tR-1\tText\t01/01/2020\t\t[open]\tref", headers);
            // The keywords update() and updateVeriColumns() look columns up by.
            Assert.All(new[] { "section", "identifier", "text", "Updated", "Methods", "Status", "Closeout reference" },
                keyword => Assert.True(Call<bool>("TableInclude", keyword, table), keyword));
            Assert.False(Call<bool>("TableInclude", "title", table));

            // A requirement's own table goes after its compliance comment field, with the
            // requirement's ticks in segment 1 of its Descr.
            var requirement = new Requirements { id = 12, identifier = "R-1", text = "Text", updated = new System.DateTime(2020, 1, 1) };
            document = new Word.Document();
            document.Range(0, 0).Text = "x\r";
            Word.ContentControl field = document.ContentControls.Add(Word.WdContentControlType.wdContentControlRichText, document.Range(0, 1));
            // The compliance comment child tag marks this field as the one the requirement's table
            // follows.
            field.Tag = RequirementManager.GetChildCCTag(requirement.updated, "veriComplianceCmtKw", 1, 12);
            string ownTag = RequirementManager.GetRequirementTag(12, false, false, true, true, false, true, false, false, false, false,
                false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, 0);
            table = Call<Word.Table>("InsertTable", new List<Word.ContentControl> { field }, document, requirement, ownTag, "\t");
            Assert.Equal("table", Call<string>("GetTableName", table));
            // GetTicksFromTable reads segment 1 of Descr back as the requirement's updated ticks.
            Assert.Equal(requirement.updated.Ticks, Call<long>("GetTicksFromTable", table));
        }

        [Fact]
        public void EachVerificationTableRowRecordsItsOwnRequirementsMethodTime()
        {
            var document = new Word.Document();
            document.Range(0, 0).Text = "Spec\r\r";
            Word.Table table = Call<Word.Table>("InsertRequirementsTableInRange", document.Range(4, 4), document, "Methods\t\tT", "Methods\t");
            var methodUpdated = new System.DateTime(2021, 1, 1);
            var requirements = new List<Requirements>
            {
                new Requirements { id = 5 },
                new Requirements { id = 6, verification_methods = new List<VerificationMethod> { new VerificationMethod { updated = methodUpdated } } },
            };

            // Descr starts with "verification:0:", then gives one assignment per requirement in
            // list order. Requirement 5 has no methods, so it gets "0"; requirement 6 gets its
            // method's updated ticks.
            Assert.Equal("verification:0:" + Call<string>("GetIdAssignment", "0", 5) + ":" + Call<string>("GetIdAssignment", methodUpdated.Ticks.ToString(), 6),
                Call<string>("StoreReqIdVerificationSpecification", table, requirements));
        }

        [Fact]
        public void ClearingAFieldRemovesEveryPicture()
        {
            var document = new Word.Document();
            document.Range(0, 0).Text = "abc";
            document.Range(0, 1).InlineShapes.AddPicture("a.png");
            document.Range(1, 2).InlineShapes.AddPicture("b.png");

            // Both pictures in the range are removed, not only the first one found.
            Call<object>("DeleteInlineShapes", document.Range(0, 3));

            // Counting over the whole content confirms no picture is left anywhere.
            Assert.Equal(0, document.Content.InlineShapes.Count);
        }

        [Fact]
        public void AColumnAddedToASpecificationTableFillsEachRowWithItsOwnRequirement()
        {
            ThisAddIn.UserIdentifier = "ann@example";
            var document = new Word.Document();
            document.Range(0, 0).Text = "Spec\r\r";
            Word.Table table = Call<Word.Table>("InsertRequirementsTableInRange", document.Range(4, 4), document,
                "Identifier\tR-12\tR-40", "Identifier\t");
            // The refresh appended requirement 40's row after 12's, though 40 comes first in the
            // specification.
            table.Descr = "table:0:" + Call<string>("GetIdAssignment", "1", 12) + ":" + Call<string>("GetIdAssignment", "1", 40);
            // The control spans from the document start through the table's end, as a
            // specification control does.
            Word.ContentControl control = document.ContentControls.Add(Word.WdContentControlType.wdContentControlRichText, document.Range(0, table.Range.End));
            // Table of identifiers and tags.
            control.Tag = RequirementManager.GetSpecificationTag(3, false, true, true, false, false, false, false, false, false, false,
                false, true, false, false, false, false, false, false, false, false, false, false, false, false, false, 0);

            // As the tags builder gives them, in the specification's order.
            var tags = new RequirementUpdateInfo { data = "tag-40\ttag-12\t", updates = "1\t1\t", requirementIds = "40\t12\t" };
            // The tag data arrives in specification order, 40 then 12.
            RequirementManager.SpecificationChecked(control, document, new List<int> { 40, 12 }, null, tags, "Tags", "tags");

            // The new column 2 has the header "Tags" in row 1. Its cells follow Descr's row order
            // rather than the order of the data, so 12's row gets tag-12. The "\r\a" end-of-cell
            // mark is stripped before comparing.
            Assert.Equal(new[] { "Tags", "tag-12", "tag-40" }, new[] { 1, 2, 3 }.Select(row => table.Cell(row, 2).Range.Text.Replace("\r\a", "")));
        }

        [Fact]
        public void APlainTextTemplateGoesAfterTheLastFieldInsideTheRequirement()
        {
            var document = new Word.Document();
            document.Range(0, 0).Text = "No comment";
            Word.ContentControl field = document.ContentControls.Add(Word.WdContentControlType.wdContentControlRichText, document.Range(0, 10));
            // As the requirement insertion wraps its fields: up to the last field's end mark.
            Word.ContentControl requirement = document.ContentControls.Add(Word.WdContentControlType.wdContentControlRichText, document.Range(0, field.Range.End + 1));

            // Plain template text inserts no table, so null comes back.
            Assert.Null(Call<Word.Table>("HandleTemplateTextInsertion", field.Range, document, "R-12 shall hold"));

            Assert.Equal("No comment", field.Range.Text);
            // The text lands after the field, leaving the field unchanged, but inside the
            // requirement control.
            Assert.Equal("No commentR-12 shall hold", requirement.Range.Text);
        }
    }
}
