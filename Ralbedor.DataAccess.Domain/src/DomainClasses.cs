/*
 * Defines plain data-holding classes. Nearly every member is an auto-property with no logic, and
 * the one computed member is IsExpired on AuthenticationResult. Classes link to each other in two
 * ways: by nesting an object (AnalysisDetail holds Rows, which hold Columns, each holding a Block
 * with a ContentObject), or by holding plain integer ids in lists such as children, valis or
 * requirements. No list property has an initializer, so each list is null until assigned.
 * Non-nullable int, bool and DateTime members read as 0, false and DateTime.MinValue when never
 * set. The first class sits in FenreNia.ViewModel and uses PascalCase names, while the rest sit in
 * Ralbedor.DataAccess.Domain and mostly use lower-case names with underscores.
 */
using System;
using System.Collections.Generic;
using FenreNia.ViewModel;
using Ralbedor.DataAccess.Domain;

namespace FenreNia.ViewModel
{
    /// <summary>
    /// Parent is int?, so a label without a parent is held as null, while Children and
    /// Test_procedures are plain int id lists. Nothing here ties Children to other labels' Parent
    /// values, so whoever fills them keeps the two directions consistent.
    /// </summary>
    public class TestProcedureLabels
    {
        public int ID { get; set; }
        public int Project { get; set; }
        public int? Parent { get; set; }
        public List<int> Children { get; set; }
        public string Name { get; set; }
        public List<int> Test_procedures { get; set; }
        public int? contenttype { get; set; }
    }
}

namespace Ralbedor.DataAccess.Domain
{
    /// <summary>
    /// project is int? here but int in AnalysisDetail, so an absent project shows up as null on
    /// this class and as 0 on that one.
    /// </summary>
    public class Analysis
    {
        public int id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public int? project { get; set; }
    }

    public class Settings
    {
        public int id { get; set; }
        public bool starred { get; set; }
        public DateTime last_opened { get; set; }
    }

    /// <summary>
    /// valis and textvalis are List&lt;int?&gt;, so single entries may be null and need a check
    /// before use as ids. description is object, so it can hold any value and needs a type check
    /// before it is treated as text.
    /// </summary>
    public class AnalysisDetail
    {
        public int id { get; set; }
        public string name { get; set; }
        public object description { get; set; }
        public int project { get; set; }
        public int? total_blocks { get; set; }
        public List<Rows> rows { get; set; }
        public List<int?> valis { get; set; }
        public List<int?> textvalis { get; set; }
    }

    /// <summary>
    /// A row refers to its analysis only by the int id, while its columns are nested objects.
    /// </summary>
    public class Rows
    {
        public int id { get; set; }
        public int analysis { get; set; }
        public List<Columns> columns { get; set; }
    }

    /// <summary>
    /// Each column carries one Block, which may be null, and holds row as a plain int id.
    /// </summary>
    public class Columns
    {
        public int id { get; set; }
        public int row { get; set; }
        public Block block { get; set; }
    }

    /// <summary>
    /// Nothing here ties block_type to which members of content_object are filled in.
    /// </summary>
    public class Block
    {
        public int id { get; set; }
        public string name { get; set; }
        public int block_type { get; set; }
        public ContentObject content_object { get; set; }
    }

    /// <summary>
    /// Holds members for several kinds of content in one class: text and caption, a function, table
    /// columns and rows, chart settings and series, and file or link references. Nothing marks
    /// which set applies, so a reader must accept any of them being null or default. The types
    /// recurse: function holds Variables, and each Variables may hold another ContentObject, so a
    /// recursive walk ends only where these references are null.
    /// </summary>
    public class ContentObject
    {
        public int id { get; set; }
        /// <summary>
        /// text, value and custom_formattng are typed object, so each can hold null or any shape
        /// and needs a type check before use.
        /// </summary>
        public object text { get; set; }
        public string style { get; set; }
        public int number_header_rows { get; set; }
        public int number_header_columns { get; set; }
        public string caption { get; set; }
        public string type { get; set; }
        public Function function { get; set; }
        public object value { get; set; }
        /// <summary>
        /// Columns carry no cells. Cells hang off each Scratchrow, and each CellObject also names
        /// its row and column as ints, so both places must agree if cells are moved between rows.
        /// </summary>
        public List<ManualColumns> columns { get; set; }
        public List<Scratchrow> rows { get; set; }
        /// <summary>
        /// chart_type and pie_chart_type are non-nullable and read as 0 when unset.
        /// bar_chart_orientation, data_format and interpolation are int? and read as null, so the
        /// check for "not set" differs between the two groups.
        /// </summary>
        public int chart_type { get; set; }
        public int pie_chart_type { get; set; }
        public int? bar_chart_orientation { get; set; }
        public int? data_format { get; set; }
        public object custom_formattng { get; set; }
        public List<Series> series { get; set; }
        public int? interpolation { get; set; }
        public bool show_legend { get; set; }
        public bool show_labels { get; set; }
        public bool explode_slices { get; set; }
        public bool doughnut { get; set; }
        public string file { get; set; }
        public string link { get; set; }
        public string url { get; set; }
        public string width { get; set; }
        public string height { get; set; }
        public string position { get; set; }
        public string reference { get; set; }
    }

    /// <summary>
    /// table is the owning table's id as an int, and position is a double rather than an int.
    /// </summary>
    public class ManualColumns
    {
        public int id { get; set; }
        public int table { get; set; }
        public double position { get; set; }
    }

    /// <summary>
    /// cells starts as null, so code reading a row's cells must null-check it even when the row
    /// itself exists.
    /// </summary>
    public class Scratchrow
    {
        public int id { get; set; }
        public int table { get; set; }
        public double position { get; set; }
        public List<CellObject> cells { get; set; }
    }

    /// <summary>
    /// value is always a string, so numeric cell contents need parsing, and parsing fails for text
    /// that is not a number.
    /// </summary>
    public class CellObject
    {
        public int id { get; set; }
        public int row { get; set; }
        public int column { get; set; }
        public string value { get; set; }
    }

    /// <summary>
    /// value is object. Each entry of variables may carry a nested ContentObject, which can in turn
    /// hold another Function.
    /// </summary>
    public class Function
    {
        public int id { get; set; }
        public string name { get; set; }
        public List<Variables> variables { get; set; }
        public object value { get; set; }
    }

    /// <summary>
    /// value, boolean, number and text are separate members of different types: string, bool,
    /// object and object. Nothing in the class says which one is in use, so a boolean of false
    /// cannot be told apart from one that was never set.
    /// </summary>
    public class Variables
    {
        public int id { get; set; }
        public List<string> input_type { get; set; }
        public string data_origin { get; set; }
        public bool has_errors { get; set; }
        public double position { get; set; }
        public string variable { get; set; }
        public bool repeatable { get; set; }
        public string value { get; set; }
        public bool boolean { get; set; }
        public object number { get; set; }
        public object text { get; set; }
        public ContentObject content_object { get; set; }
    }

    /// <summary>
    /// Has the same member names as BreakDownChart. The only type difference is header_colspan,
    /// which is int here and int? there, so copying from BreakDownChart into Value needs a default
    /// for a null header_colspan.
    /// </summary>
    public class Value
    {
        public object headers { get; set; }
        public int header_colspan { get; set; }
        public List<Row> rows { get; set; }
        public List<string> footer { get; set; }
        public string title { get; set; }
        public List<object> cols { get; set; }
        public List<Series2> series { get; set; }
        public string formatting { get; set; }
        public string name { get; set; }
        public string unit { get; set; }
    }

    /// <summary>
    /// Row is recursive: each Row holds its own cols and a nested rows list, so rows form a tree
    /// whose depth the type does not bound. A recursive reader has to stop where rows is null or
    /// empty.
    /// </summary>
    public class Row
    {
        public List<string> cols { get; set; }
        public List<Row> rows { get; set; }
    }

    /// <summary>
    /// Series refers to its chart by the int chart and carries its own Function. Series2 is a flat
    /// name and value pair with no id.
    /// </summary>
    public class Series
    {
        public int id { get; set; }
        public int chart { get; set; }
        public int chart_type { get; set; }
        public Function function { get; set; }
        public object custom_name { get; set; }
        public object value { get; set; }
    }

    public class Series2
    {
        public string name { get; set; }
        public object value { get; set; }
    }

    /// <summary>
    /// UserName, Domain and Key travel with the token fields, and Created is the reference point
    /// for expiry.
    /// </summary>
    public class AuthenticationResult
    {
        public string access_token { get; set; }
        public string token_type { get; set; }
        public int expires_in { get; set; }
        public string refresh_token { get; set; }
        public string scope { get; set; }
        public string UserName { get; set; }
        public string Domain { get; set; }
        public string Key { get; set; }
        public DateTime Created { get; set; }

        /// <summary>
        /// Expiry is Created plus expires_in seconds, compared with local DateTime.Now, and the
        /// token counts as expired at that exact moment. Example: Created 10:00:00 and expires_in
        /// 3600 give 11:00:00, so IsExpired is false at 10:59:59 and true at 11:00:00. expires_in 0
        /// gives true at once. Created must come from the same local clock, or a nonzero offset
        /// shifts the result. An unset Created is DateTime.MinValue, so a positive expires_in still
        /// gives true and a negative one makes AddSeconds throw ArgumentOutOfRangeException.
        /// </summary>
        public bool IsExpired => Created.AddSeconds(expires_in) <= DateTime.Now;
    }

    /// <summary>
    /// Holds the same token and identity fields as AuthenticationResult plus the int Id, but has no
    /// IsExpired. Expiry has to be computed from Created and expires_in by whoever reads it.
    /// </summary>
    public class AuthInfo : IEntity
    {
        public int Id { get; set; }

        public string access_token { get; set; }
        public string token_type { get; set; }
        public int expires_in { get; set; }
        public string refresh_token { get; set; }
        public string scope { get; set; }
        public DateTime Created { get; set; }
        public string UserName { get; set; }
        public string Domain { get; set; } 
        public string Key { get; set; }
    }

    /// <summary>
    /// timestamp is non-nullable, so an unset value reads as DateTime.MinValue rather than null.
    /// </summary>
    public class Baseline
    {
        public int id { get; set; }
        public string workspace { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public DateTime timestamp { get; set; }
        public string color { get; set; }
    }

    /// <summary>
    /// start_time is a DateTime but finish_time is object, so it can carry null, and readers need a
    /// type check before treating it as a date. execution_time and calculation_time are strings
    /// rather than TimeSpan, so durations need parsing.
    /// </summary>
    public class Calculations
    {
        public int id { get; set; }
        public int calculation_id { get; set; }
        public int user_id { get; set; }
        public string status { get; set; }
        public DateTime created { get; set; }
        public DateTime start_time { get; set; }
        public object finish_time { get; set; }
        public string execution_time { get; set; }
        public string calculation_time { get; set; }
        public string title { get; set; }
    }

    /// <summary>
    /// Records a single change as two doubles, old_value and new_value, with vali and user as plain
    /// int ids. reason is object and may be null.
    /// </summary>
    public class Change
    {
        public int id { get; set; }
        public int user { get; set; }
        public int vali { get; set; }
        public double old_value { get; set; }
        public double new_value { get; set; }
        public object reason { get; set; }
        public DateTime timestamp { get; set; }
    }

    /// <summary>
    /// Values and labels sit in separate lists, and neither this class nor ComparisonVali checks
    /// that both lists have the same count. Pairing a value with its label by index relies on that.
    /// This class holds double values, while ComparisonVali holds object values.
    /// </summary>
    public class ComparisonMatrix
    {
        public int id { get; set; }
        public List<double> comparison_values { get; set; }
        public List<string> comparison_labels { get; set; }
    }

    public class ComparisonVali
    {
        public int id { get; set; }
        public List<object> comparison_values { get; set; }
        public List<string> comparison_labels { get; set; }
    }

    /// <summary>
    /// parent and project are int?, so their absence reads as null. valis, textvalis, matrices and
    /// children are List&lt;int?&gt; and may contain null entries.
    /// </summary>
    public class Components
    {
        public int id { get; set; }
        public string name { get; set; }
        public string unique_name { get; set; }
        public string description { get; set; }
        public int? parent { get; set; }
        public int? project { get; set; }
        public List<int?> valis { get; set; }
        public List<int?> textvalis { get; set; }
        public List<int?> matrices { get; set; }
        public List<int?> children { get; set; }
    }

    /// <summary>
    /// Nests a Permission with read and write flags, which is null until assigned. type is an int
    /// and type_name is a separate string that nothing here derives from it.
    /// </summary>
    public class ComponentPermission
    {
        public int id { get; set; }
        public Permission permissions { get; set; }
        public int component { get; set; }
        public int user { get; set; }
        public string username { get; set; }
        public int type { get; set; }
        public string type_name { get; set; }
    }

    /// <summary>
    /// parent is int?, while specification, vpermission and contenttype are plain ints that read as
    /// 0 when unset. children and requirements are List&lt;int?&gt; and may hold null entries.
    /// </summary>
    public class Groups
    {
        public int id { get; set; }
        public int specification { get; set; }
        public int? parent { get; set; }
        public List<int?> children { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public double position { get; set; }
        public List<int?> requirements { get; set; }
        public int vpermission { get; set; }
        public int contenttype { get; set; }
    }

    /// <summary>
    /// object_id is int?, while created and updated are non-nullable and read as DateTime.MinValue
    /// when unset.
    /// </summary>
    public class ImageData
    {
        public int id { get; set; }
        public int project { get; set; }
        public int? object_id { get; set; }
        public string mimetype { get; set; }
        public string extension { get; set; }
        public string download_url { get; set; }
        public DateTime created { get; set; }
        public DateTime updated { get; set; }
    }

    /// <summary>
    /// cells is a list of int lists alongside number_of_rows and number_of_columns. Nothing here
    /// checks that the outer and inner counts match those numbers, so code indexing cells by them
    /// should check bounds.
    /// </summary>
    public class Matrix
    {
        public int id { get; set; }
        public string project_name { get; set; }
        public int project { get; set; }
        public string path { get; set; }
        public string unique_name { get; set; }
        public string name { get; set; }
        public int parent { get; set; }
        public object type { get; set; }
        public int? valitype { get; set; }
        public string description { get; set; }
        public int? referring_to { get; set; }
        public int? linking_from { get; set; }
        public int number_of_rows { get; set; }
        public int number_of_columns { get; set; }
        public List<List<int>> cells { get; set; }
        public string formatted_matrix { get; set; }
        public string unit { get; set; }
        public List<object> tags { get; set; }
        public string valitype_name { get; set; }
        public bool is_mode_linking_matrix { get; set; }
    }

    /// <summary>
    /// Nests a full Project object rather than an id, and holds mode names twice: as a list of
    /// string lists and as a flat list. Nothing here keeps the two in step.
    /// </summary>
    public class ModeList
    {
        public int id { get; set; }
        public Project project { get; set; }
        public int parent { get; set; }
        public string name { get; set; }
        public string unique_name { get; set; }
        public string description { get; set; }
        public int number_of_rows { get; set; }
        public int number_of_columns { get; set; }
        public List<List<string>> mode_names { get; set; }
        public List<string> mode_names_list { get; set; }
    }

    /// <summary>
    /// Only two bools, so an unset Permission reads as neither read nor write.
    /// </summary>
    public class Permission
    {
        public bool write { get; set; }
        public bool read { get; set; }
    }

    /// <summary>
    /// Has the same members as TestProcedures, with two differences. Here steps and runs are nested
    /// TestSteps and TestRuns objects instead of id lists. created is DateTime? instead of
    /// DateTime, so a missing creation time is null here and DateTime.MinValue there.
    /// </summary>
    public class ProcedureDetail
    {
        public int id { get; set; }
        public int? project { get; set; }
        public int? creator { get; set; }
        public Owner owner { get; set; }
        public List<int> labels { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public int? verification_method { get; set; }
        public List<TestSteps> steps { get; set; }
        public List<TestRuns> runs { get; set; }
        public List<int> attachments { get; set; }
        public List<int> tags { get; set; }
        public DateTime? created { get; set; }
        public DateTime updated { get; set; }
        public int? contenttype { get; set; }
        public int? vpermission { get; set; }
        public List<int> units_under_test { get; set; }
    }

    /// <summary>
    /// Profile and Profiles declare identical members with identical types. profile_image and its
    /// sized variants are object and may be null.
    /// </summary>
    public class Profile
    {
        public string decimal_separator { get; set; }
        public object last_component_id { get; set; }
        public int num_unread_notifications { get; set; }
        public object profile_image { get; set; }
        public object profile_image_64x64 { get; set; }
        public object profile_image_128x128 { get; set; }
        public int current_workspace { get; set; }
        public bool can_view_development_mode { get; set; }
    }

    /// <summary>
    /// permissions and settings are nested objects that stay null until assigned. Reading
    /// permissions.write or settings.visible on a fresh Project throws NullReferenceException.
    /// </summary>
    public class Project
    {
        public int id { get; set; }
        public Permission permissions { get; set; }
        public int workspace { get; set; }
        public bool isPublic { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public ProjectSettings settings { get; set; }
    }

    public class ProjectSettings
    {
        public int id { get; set; }
        public bool visible { get; set; }
    }

    /// <summary>
    /// Same shape as ComponentPermission, with project in place of component.
    /// </summary>
    public class ProjectPermission
    {
        public int id { get; set; }
        public int project { get; set; }
        public Permission permissions { get; set; }
        public int user { get; set; }
        public string username { get; set; }
        public int type { get; set; }
        public string type_name { get; set; }
    }

    /// <summary>
    /// group and position are nullable, while project, valicontainer, specification, vpermission
    /// and contenttype are plain ints that read as 0 when unset. Its id lists are List&lt;int&gt;
    /// and cannot hold null entries, unlike the List&lt;int?&gt; lists in Groups.
    /// </summary>
    public class Requirements
    {
        public int id { get; set; }
        public DateTime created { get; set; }
        public DateTime updated { get; set; }
        public int project { get; set; }
        public int valicontainer { get; set; }
        public int specification { get; set; }
        public int? group { get; set; }
        public string identifier { get; set; }
        public string title { get; set; }
        public string text { get; set; }
        public List<VerificationMethod> verification_methods { get; set; }
        public List<int> parents { get; set; }
        public List<int> children { get; set; }
        public List<int> valis { get; set; }
        public List<int> used_valis { get; set; }
        public string comment { get; set; }
        public List<string> tags { get; set; }
        public double? position { get; set; }
        public int vpermission { get; set; }
        public int contenttype { get; set; }
        public string image_type { get; set; }
        public string image_file { get; set; }
        public string image_link { get; set; }
        public string compliance_statement { get; set; }
        public string compliance_comment { get; set; }
    }

    /// <summary>
    /// data, updates and requirementIds are each one string, so any list or structure inside them
    /// has to be parsed by the reader.
    /// </summary>
    public class RequirementUpdateInfo
    {
        public string data { get; set; }
        public string updates { get; set; }
        public string requirementIds { get; set; }
    }

    /// <summary>
    /// parent is int?, and children and items are List&lt;int?&gt;, so single entries may be null.
    /// </summary>
    public class SpecificationLabel
    {
        public int id { get; set; }
        public int project { get; set; }
        public int? parent { get; set; }
        public List<int?> children { get; set; }
        public string name { get; set; }
        public List<int?> items { get; set; }
        public int vpermission { get; set; }
        public int contenttype { get; set; }
    }

    /// <summary>
    /// The list types differ: requirements is List&lt;int&gt;, while requirement_groups and
    /// components are List&lt;int?&gt;. Only the latter two need a null check per entry.
    /// </summary>
    public class Specifications
    {
        public int id { get; set; }
        public int workspace { get; set; }
        public int project { get; set; }
        public int? folder { get; set; }
        public string name { get; set; }
        public string abbr { get; set; }
        public List<int?> requirement_groups { get; set; }
        public List<int> requirements { get; set; }
        public List<int?> components { get; set; }
        public DateTime created { get; set; }
        public DateTime updated { get; set; }
    }

    /// <summary>
    /// Linked components, valis, matrices and textvalis are List&lt;object&gt;, so entries need a
    /// type check. Tags is a smaller form with no links, and its bool? temporary has three states:
    /// true, false and null.
    /// </summary>
    public class Tag
    {
        public int id { get; set; }
        public string name { get; set; }
        public string color { get; set; }
        public List<object> components { get; set; }
        public List<object> valis { get; set; }
        public List<object> matrices { get; set; }
        public List<object> textvalis { get; set; }
    }

    public class Tags
    {
        public int id { get; set; }
        public string name { get; set; }
        public string color { get; set; }
        public bool? temporary { get; set; }
    }

    /// <summary>
    /// steps and runs are int id lists. owner is an Owner whose id and contenttype are both int?,
    /// so an owner object may exist with both unset.
    /// </summary>
    public class TestProcedures
    {
        public int id { get; set; }
        public int? project { get; set; }
        public int? creator { get; set; }
        public Owner owner { get; set; }
        public List<int> labels { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public int? verification_method { get; set; }
        public List<int> steps { get; set; }
        public List<int> runs { get; set; }
        public List<int> attachments { get; set; }
        public List<int> tags { get; set; }
        public DateTime created { get; set; }
        public DateTime updated { get; set; }
        public int? contenttype { get; set; }
        public int? vpermission { get; set; }
        public List<int> units_under_test { get; set; }
    }

    public class Owner
    {
        public int? id { get; set; }
        public int? contenttype { get; set; }
    }

    /// <summary>
    /// Nests its TestProcedure, step executions, tester, approver, tested units and Tags as
    /// objects. status is an int with a separate status_name string. approved_dt is DateTime?, so
    /// it stays null until an approval time is set.
    /// </summary>
    public class TestRuns
    {
        public int id { get; set; }
        public int project { get; set; }
        public TestProcedure test_procedure { get; set; }
        public string name { get; set; }
        public List<StepExecution> step_executions { get; set; }
        public Tester tester { get; set; }
        public Approver approver { get; set; }
        public List<UnitsTested> units_tested { get; set; }
        public int status { get; set; }
        public string status_name { get; set; }
        public List<string> attachments { get; set; }
        public DateTime? approved_dt { get; set; }
        public List<Tags> tags { get; set; }
        public DateTime created { get; set; }
        public DateTime updated { get; set; }
    }

    /// <summary>
    /// cvms, rvms and requirements are int lists, creator is int?, and position is a double.
    /// </summary>
    public class Data
    {
        public List<int> cvms { get; set; }
        public List<int> rvms { get; set; }
        public string title { get; set; }
        public int? creator { get; set; }
        public string details { get; set; }
        public bool critical { get; set; }
        public double position { get; set; }
        public bool auto_created { get; set; }
        public List<int> requirements { get; set; }
    }

    /// <summary>
    /// Links to its parent by int? and to its children by int ids, while data is nested. status
    /// here is a string, unlike the int status of TestRuns.
    /// </summary>
    public class StepExecution
    {
        public int id { get; set; }
        public int? parent { get; set; }
        public List<int> children { get; set; }
        public Data data { get; set; }
        public List<string> notes { get; set; }
        public string status { get; set; }
    }

    /// <summary>
    /// Tester and Approver declare the same four members, and User adds is_staff and is_superuser
    /// to them.
    /// </summary>
    public class Tester
    {
        public int id { get; set; }
        public string username { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }
    }

    public class Approver
    {
        public int id { get; set; }
        public string username { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }
    }

    public class UnitsTested
    {
        public int id { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// Nests its TestProcedure, Requirement and Tags objects, and links parent and children by ids.
    /// Nothing here computes nestingLevel or testIdentifier from parent or position, so they must
    /// be set on their own.
    /// </summary>
    public class TestSteps
    {
        public int id { get; set; }
        public int project { get; set; }
        public TestProcedure test_procedure { get; set; }
        public string title { get; set; }
        public string details { get; set; }
        public string details_clean { get; set; }
        public double position { get; set; }
        public bool critical { get; set; }
        public int? parent { get; set; }
        public List<int> children { get; set; }
        public List<Requirement> requirements { get; set; }
        public List<string> attachments { get; set; }
        public List<Tags> tags { get; set; }
        public DateTime created { get; set; }
        public DateTime updated { get; set; }
        public int nestingLevel { get; set; }
        public string testIdentifier { get; set; }
    }

    /// <summary>
    /// A short form with only id, identifier, text and text_clean, separate from the larger
    /// Requirements class.
    /// </summary>
    public class Requirement
    {
        public int id { get; set; }
        public string identifier { get; set; }
        public string text { get; set; }
        public string text_clean { get; set; }
    }

    public class TestProcedure
    {
        public int id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
    }

    /// <summary>
    /// parent, project, workspace and parent_object_id are plain ints and read as 0 when unset,
    /// whereas Vali holds its project, workspace and parent_object_id as int? and reads null.
    /// </summary>
    public class TextVali
    {
        public int id { get; set; }
        public string shortname { get; set; }
        public int parent { get; set; }
        public int project { get; set; }
        public int workspace { get; set; }
        public string name { get; set; }
        public string path { get; set; }
        public string text { get; set; }
        public int parent_object_id { get; set; }
        public string parent_model { get; set; }
    }

    public class User
    {
        public int id { get; set; }
        public string username { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }
        public bool is_staff { get; set; }
        public bool is_superuser { get; set; }
    }

    public class Profiles
    {
        public string decimal_separator { get; set; }
        public object last_component_id { get; set; }
        public int num_unread_notifications { get; set; }
        public object profile_image { get; set; }
        public object profile_image_64x64 { get; set; }
        public object profile_image_128x128 { get; set; }
        public int current_workspace { get; set; }
        public bool can_view_development_mode { get; set; }
    }

    /// <summary>
    /// Holds one template. RootTemplatePreferences wraps a list of them, which is null until
    /// assigned.
    /// </summary>
    public class TemplatePreferences
    {
        public int TemplateID { get; set; }
        public string TemplateName { get; set; }
        public string TemplateText { get; set; }
        public bool isUploaded { get; set; }
    }

    public class RootTemplatePreferences
    {
        public List<TemplatePreferences> templatePreferencesR { get; set; }
    }

    /// <summary>
    /// UpdatePreference starts true through its initializer, so a new instance carries true unless
    /// set false. The two last-selected ids read as 0 when unset.
    /// </summary>
    public class UserPreferences
    {
        public int LastSelectedProjectID { get; set; }
        public int LastSelectedWorkspaceID { get; set; }
        public bool UpdatePreference { get; set; } = true;
    }

    /// <summary>
    /// value is a string while margin_plus, margin_minus, minimum and maximum are double?, so
    /// comparing value with those bounds needs parsing first. Nothing here checks that minimum does
    /// not exceed maximum.
    /// </summary>
    public class Vali
    {
        public int id { get; set; }
        public string path { get; set; }
        public string shortname { get; set; }
        public string description { get; set; }
        public string reference { get; set; }
        public string value { get; set; }
        public double? margin_plus { get; set; }
        public double? margin_minus { get; set; }
        public int? project { get; set; }
        public int? workspace { get; set; }
        public double? minimum { get; set; }
        public double? maximum { get; set; }
        public int? type { get; set; }
        public List<object> tags { get; set; }
        public string name { get; set; }
        public string formula { get; set; }
        public string latex_formula { get; set; }
        public string latex_formula_with_valinames { get; set; }
        public string mathjax_formula { get; set; }
        public string mathjax_formula_simple { get; set; }
        public string unit { get; set; }
        public int? parent_object_id { get; set; }
        public string parent_model { get; set; }
    }

    /// <summary>
    /// data is object with a separate data_type string. variables is a list of object lists.
    /// initial is bool?, so it has three states.
    /// </summary>
    public class FunctionData
    {
        public object data { get; set; }
        public string data_type { get; set; }
        public bool? initial { get; set; }
        public int? extrapolation { get; set; }
        public string unit { get; set; }
        public int? interpolation { get; set; }
        public List<List<object>> variables { get; set; }
        public int? dimension { get; set; }
    }

    public class BreakDownChart
    {
        public object headers { get; set; }
        public int? header_colspan { get; set; }
        public List<Row> rows { get; set; }
        public List<string> footer { get; set; }
        public string title { get; set; }
        public List<object> cols { get; set; }
        public List<Series2> series { get; set; }
        public string formatting { get; set; }
        public string name { get; set; }
        public string unit { get; set; }
    }

    /// <summary>
    /// valis, matrices, modelists and children are List&lt;int&gt;, while tags, textvalis and
    /// instances are List&lt;object&gt; and need type checks. polymorphic_ctype is a plain int that
    /// reads as 0 when unset.
    /// </summary>
    public class Valicontainer
    {
        public int id { get; set; }
        public string name { get; set; }
        public string unique_name { get; set; }
        public string description { get; set; }
        public int? parent { get; set; }
        public int project { get; set; }
        public List<object> tags { get; set; }
        public List<int> valis { get; set; }
        public List<object> textvalis { get; set; }
        public List<int> matrices { get; set; }
        public List<int> modelists { get; set; }
        public bool is_alternative_container { get; set; }
        public object current_alternative { get; set; } // This can be null, so make it object type
        public List<int?> alternatives { get; set; } // List can contain nulls
        public List<object> instances { get; set; }
        public List<int> children { get; set; }

        public int polymorphic_ctype { get; set; }
    }

    /// <summary>
    /// Dates, reasons, values and value units sit in four separate lists. Nothing ties their
    /// lengths together, so code pairing entries by index has to stop at the shortest list.
    /// history_dates holds strings, not DateTime, so dates need parsing.
    /// </summary>
    public class ValiHistory
    {
        public int id { get; set; }
        public List<string> history_dates { get; set; }
        public List<string> history_reasons { get; set; }
        public List<double> history_values { get; set; }
        public List<string> history_values_units { get; set; }
        public string unit { get; set; }
    }
}
