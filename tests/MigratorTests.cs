/*
 * Integration tests that run the migrator end to end against a real MariaDB server. Each test gets
 * its own database, named uniquely and loaded from the schema file, because xUnit builds a new
 * instance per test and Dispose drops the database afterwards. A test seeds rows and then calls
 * the migrator's entry point through Run, which writes the config to a temp file and captures
 * Console output and error. Assertions read back exit codes, printed counts, messages and table
 * contents through Query. Dump snapshots the tables so that runs which must change nothing can be
 * compared before and after.
 */
using System;
using System.IO;
using System.Linq;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Xunit;

// The program writes to the shared Console, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ActionTrackerMigrator.Tests
{
    /// <summary>
    /// Runs the migrator through its own Main against a fresh MariaDB database per test. The
    /// server and credentials come from MIGRATOR_TEST_CONN, which tests/run.sh sets.
    /// </summary>
    public sealed class MigratorTests : IDisposable
    {
        /// <summary>
        /// Because this throws from a static initializer, every test fails at its first use when
        /// the variable is unset, before any database is created.
        /// </summary>
        private static readonly string ServerConn = Environment.GetEnvironmentVariable("MIGRATOR_TEST_CONN")
            ?? throw new InvalidOperationException("Set MIGRATOR_TEST_CONN (tests/run.sh does).");

        // Two tasks of organisation 1, task 2 the child of task 1, each with an assignee and a
        // checklist answer; task 1 has an attachment and its category (7 -> 12) has a template.
        private const string Rows = @"
INSERT INTO tasks (id, organisation_id, site_id, task_uid, task_description, task_status, category_id, is_parent, parent_task_id, created_by)
VALUES (1,1,5,'T-1','Fix the fence',1,7,1,NULL,9), (2,1,5,'T-2','Buy posts',2,8,0,1,9);
INSERT INTO task_assignees (task_id,user_id,created_by) VALUES (1,42,9),(2,43,9);
INSERT INTO task_checklists (id,question,question_type,is_mandatory,multi_select,display_order) VALUES (1,'Safe?','MCQ',1,0,1),(2,'Notes','FREETEXT',0,0,2);
INSERT INTO task_checklist_options (id,checklist_id,label,display_order) VALUES (10,1,'Yes',1),(11,1,'No',2);
INSERT INTO task_checklist_responses (id,task_id,checklist_id) VALUES (1,1,1),(2,1,2),(3,2,1);
INSERT INTO task_checklist_response_answers (response_id,text_value,option_id) VALUES (1,NULL,10),(2,'all good',NULL),(3,NULL,11);
INSERT INTO attachments (entity_type,entity_id,attachment_type,path,file_name,created_by) VALUES ('Tasks',1,'image','/f/a.jpg','a.jpg',9);
INSERT INTO workflow_configurations (id,organisation_id,module_id) VALUES (1,1,103);
INSERT INTO workflow_states (configuration_id,state_name,display_name,type_id) VALUES (1,'open','Open',1),(1,'in_progress','In Progress',2);
INSERT INTO category_configurations (id,configuration) VALUES (12,'{""Sections"":[{""Checks"":[
  {""Check"":""Assigned to"",""Type"":""user""},
  {""Check"":""Safe?"",""Type"":""radio"",""CheckOptions"":[{""OptionId"":1,""OptionText"":""yes""},{""OptionId"":2,""OptionText"":""no""}]},
  {""Check"":""Notes"",""Type"":""text""}]}]}');";

        /// <summary>
        /// Task category 7 maps to category 12 and any other category takes default 20. Status 1 is
        /// given by display name ("Open") and status 2 by state name ("in_progress"); the commit
        /// test shows both resolve.
        /// </summary>
        private const string Config = @"{ ""organisationId"": 1, ""categoryMap"": [ { ""taskCategoryId"": 7, ""categoryId"": 12 } ],
  ""defaultCategoryId"": 20, ""statusMap"": [ { ""taskStatusId"": 1, ""state"": ""Open"" }, { ""taskStatusId"": 2, ""state"": ""in_progress"" } ],
  ""defaultState"": { ""state"": ""Open"" } }";

        /// <summary>
        /// Dump reads these tables in this fixed order and sorts by id, so each needs an id column
        /// and two dumps compare as plain strings.
        /// </summary>
        private static readonly string[] Tables =
        {
            "tasks", "attachments", "action_trackers", "action_tracker_checks", "action_trackers_assignees"
        };

        /// <summary>
        /// The "N" format has no dashes, so the name is a valid unquoted identifier; it is
        /// concatenated straight into CREATE and DROP statements.
        /// </summary>
        private readonly string _db = "migr_test_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        /// <summary>
        /// GetTempFileName already creates an empty file; Run overwrites it unless given a null
        /// config.
        /// </summary>
        private readonly string _configPath = Path.GetTempFileName();

        public MigratorTests()
        {
            // The database is created over the server-only connection, because DbConn names a
            // database that does not exist yet.
            Exec(ServerConn, "CREATE DATABASE " + _db);
            // The path climbs four directories from the test build output to reach src/schema.sql,
            // so it depends on that output layout.
            string schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../../src/schema.sql"));
            Exec(schema);
        }

        public void Dispose()
        {
            // xUnit calls Dispose even when the test fails, so the database and temp file do not
            // outlive the test.
            Exec(ServerConn, "DROP DATABASE " + _db);
            File.Delete(_configPath);
        }

        /// <summary>
        /// The migrator receives this same string through --conn, so the tests and the program see
        /// the same database.
        /// </summary>
        private string DbConn => ServerConn + ";Database=" + _db;

        private void Exec(string sql) => Exec(DbConn, sql);

        /// <summary>
        /// Each call opens and closes its own connection; batches such as Rows are sent as one
        /// command text.
        /// </summary>
        private static void Exec(string conn, string sql)
        {
            using (var c = new MySqlConnection(conn))
            {
                c.Open();
                new MySqlCommand(sql, c).ExecuteNonQuery();
            }
        }

        /// <summary>Rows of a query, each row's columns joined with '|'.</summary>
        private string[] Query(string sql)
        {
            // A NULL column comes back as DBNull, which prints as an empty string, so a row with a
            // NULL in the middle looks like "1||3".
            using (var c = new MySqlConnection(DbConn))
            {
                c.Open();
                using (var r = new MySqlCommand(sql, c).ExecuteReader())
                {
                    var rows = new System.Collections.Generic.List<string>();
                    while (r.Read())
                        rows.Add(string.Join("|", Enumerable.Range(0, r.FieldCount).Select(i => r.GetValue(i).ToString())));
                    return rows.ToArray();
                }
            }
        }

        /// <summary>
        /// Equal dumps before and after a run show that no rows were added, removed or changed,
        /// including the tasks' migrated flag.
        /// </summary>
        private string Dump() => string.Join("\n", Tables.SelectMany(t => Query("SELECT * FROM " + t + " ORDER BY id")));

        /// <summary>
        /// Extra arguments follow the fixed ones, for example "--commit"; without that flag the
        /// migrator reports "DRY-RUN: rolled back".
        /// </summary>
        private (int code, string output, string error) Run(string config, params string[] extra)
        {
            if (config != null) File.WriteAllText(_configPath, config);
            var args = new[] { "--conn", DbConn, "--config", _configPath }.Concat(extra).ToArray();
            var output = new StringWriter();
            var error = new StringWriter();
            // The writers are restored in finally so that later tests and the runner are not left
            // writing into these StringWriters when Main throws.
            TextWriter oldOut = Console.Out, oldErr = Console.Error;
            Console.SetOut(output);
            Console.SetError(error);
            try
            {
                // The migrator assembly is loaded by name, and its entry point is invoked with the
                // argument array wrapped in object[] so it arrives as Main's single parameter. The
                // cast assumes Main returns int.
                var main = System.Reflection.Assembly.Load("ActionTrackerMigrator").EntryPoint;
                int code = (int)main.Invoke(null, new object[] { args });
                return (code, output.ToString(), error.ToString());
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldErr);
            }
        }

        [Fact]
        public void DryRunPrintsTheCountsAndLeavesEveryTableAsItWas()
        {
            Exec(Rows);
            string before = Dump();

            var (code, output, _) = Run(Config);

            // The counts follow from Rows: one tracker and one checks row per task, two assignees,
            // and task 1's single attachment.
            Assert.Equal(0, code);
            Assert.Contains("[1] action_trackers        inserted: 2", output);
            Assert.Contains("[2] action_tracker_checks  inserted: 2", output);
            Assert.Contains("[3] assignees              inserted: 2", output);
            Assert.Contains("[4] attachments            inserted: 1", output);
            Assert.Contains("[5] tasks flagged migrated: 2", output);
            Assert.Contains("DRY-RUN: rolled back", output);
            Assert.Equal(before, Dump());
        }

        [Fact]
        public void CommitMovesTasksChecksAssigneesAndAttachments()
        {
            // New tracker ids start at 100, so a parent link left at the old task id shows.
            Exec(Rows + "ALTER TABLE action_trackers AUTO_INCREMENT = 100;");

            // Without flags, Rows already hold every reference the migrator needs.
            var (code, output, _) = Run(Config, "--commit");

            Assert.Equal(0, code);
            Assert.Contains("COMMITTED.", output);
            string[] trackers = Query(
                "SELECT temp_old_task_id, category_id, action_tracker_state, action_tracker_state_type_id FROM action_trackers ORDER BY temp_old_task_id");
            // Task 1 has category 7, which maps to 12, and status 1, which resolves to "Open" with
            // type 1. Task 2 has category 8, which is unmapped and takes default 20, and status 2,
            // which resolves to "In Progress" with type 2.
            Assert.Equal(new[] { "1|12|Open|1", "2|20|In Progress|2" }, trackers);
            // The join only matches if the child's parent_task_id holds the new tracker id of old
            // task 1; an unchanged 1 would match no tracker once ids start at 100.
            Assert.Equal(new[] { "1" }, Query(
                "SELECT COUNT(*) FROM action_trackers c JOIN action_trackers p ON p.id = c.parent_task_id AND p.temp_old_task_id = 1 WHERE c.temp_old_task_id = 2"));

            // Category 12 has a template, so task 1's checks follow its three entries. "Assigned
            // to" holds assignee 42, "Safe?" holds 1 for answer option 10 (first by display
            // order), and "Notes" holds the free text.
            var templated = JObject.Parse(Query("SELECT k.checks FROM action_tracker_checks k JOIN action_trackers a ON a.id = k.action_tracker_id WHERE a.temp_old_task_id = 1")[0]);
            var checks = templated["Sections"][0]["Checks"];
            Assert.Equal(42, (int)checks[0]["Value"]);
            Assert.Equal("1", (string)checks[1]["Value"]);
            Assert.Equal("all good", (string)checks[2]["Value"]);

            // Category 20 has no template, so the JSON holds only the check task 2 answered,
            // "Safe?" from response 3, with the raw option id 11 as its value.
            var built = JObject.Parse(Query("SELECT k.checks FROM action_tracker_checks k JOIN action_trackers a ON a.id = k.action_tracker_id WHERE a.temp_old_task_id = 2")[0]);
            var check = built["Sections"][0]["Checks"].Single();
            Assert.Equal("Safe?", (string)check["Check"]);
            Assert.Equal("radio", (string)check["Type"]);
            Assert.Equal("11", (string)check["Value"]);

            Assert.Equal(new[] { "1|42", "2|43" }, Query(
                "SELECT a.temp_old_task_id, x.assigned_to FROM action_trackers_assignees x JOIN action_trackers a ON a.id = x.action_tracker_id ORDER BY 1"));
            // The attachment of task 1 now appears as an ActionTrackers row pointing at task 1's
            // new tracker id.
            Assert.Equal(new[] { "1|/f/a.jpg" }, Query(
                "SELECT a.temp_old_task_id, f.path FROM attachments f JOIN action_trackers a ON a.id = f.entity_id WHERE f.entity_type = 'ActionTrackers'"));
            Assert.Equal(new[] { "1", "1" }, Query("SELECT is_task_migrated FROM tasks"));

            // A later run takes only the new task 100, whose id equals the child's new parent id.
            Exec("INSERT INTO tasks (id, organisation_id, site_id, task_status, category_id, created_by) VALUES (100,1,5,1,8,9);");
            var again = Run(Config, "--commit");
            Assert.Equal(0, again.code);
            Assert.Contains("[1] action_trackers        inserted: 1", again.output);
            // Task 100 has no answers and no template, yet one checks row is still counted.
            Assert.Contains("[2] action_tracker_checks  inserted: 1", again.output);
            Assert.Contains("[3] assignees              inserted: 0", again.output);
            Assert.Contains("[4] attachments            inserted: 0", again.output);
            Assert.Contains("[5] tasks flagged migrated: 1", again.output);
            Assert.Equal(new[] { "1" }, Query(
                "SELECT COUNT(*) FROM action_trackers c JOIN action_trackers p ON p.id = c.parent_task_id AND p.temp_old_task_id = 1 WHERE c.temp_old_task_id = 2"));
        }

        /// <summary>
        /// Each case pairs a config text with the start of the expected error; null stands for a
        /// missing file. The last case shows that fallbackCategoryId alone does not satisfy the
        /// category rule.
        /// </summary>
        [Theory]
        [InlineData(null, "Config file not found: ")]
        [InlineData("{", "Invalid config JSON: ")]
        [InlineData("null", "Config error: config is empty.")]
        [InlineData("{}", "Config error: organisationId is required.")]
        [InlineData(@"{""organisationId"":1}", "Config error: statusMap must have at least one entry.")]
        [InlineData(@"{""organisationId"":1,""statusMap"":[{""taskStatusId"":1,""state"":""Open""}]}",
                    "Config error: defaultState.state is required.")]
        [InlineData(@"{""organisationId"":1,""statusMap"":[{""taskStatusId"":1,""state"":""Open""}],""defaultState"":{""state"":""Open""},""fallbackCategoryId"":3}",
                    "Config error: provide categoryMap and/or defaultCategoryId.")]
        public void BadConfigIsRefusedWithItsMessage(string config, string message)
        {
            // Run skips writing when config is null, so deleting the temp file here makes the path
            // point at nothing.
            if (config == null) File.Delete(_configPath);

            var (code, output, error) = Run(config);

            Assert.Equal(1, code);
            Assert.StartsWith(message, error);
            // Absence of "mode=" shows the run stopped before printing that line.
            Assert.DoesNotContain("mode=", output);
        }

        [Fact]
        public void UnresolvableStateAbortsAndKeepsNothing()
        {
            // With every workflow state at status 0, even the default "Open" cannot be found. Task
            // 1, the first task, raises the error, and the matching dump shows that --commit
            // rolled everything back.
            Exec(Rows + "UPDATE workflow_states SET status = 0;");
            string before = Dump();

            var (code, _, error) = Run(Config, "--commit");

            Assert.Equal(1, code);
            Assert.StartsWith("ERROR (rolled back): Cannot resolve state for task 1", error);
            Assert.Equal(before, Dump());
        }

        [Fact]
        public void CategoryFallsBackAfterMapAndDefaultElseAborts()
        {
            Exec(Rows);
            // With the default at 0 the config still passes validation through categoryMap. Task
            // 2's category 8 is unmapped, so the run aborts.
            string noDefault = Config.Replace(@"""defaultCategoryId"": 20", @"""defaultCategoryId"": 0");

            var aborted = Run(noDefault, "--commit");
            Assert.Equal(1, aborted.code);
            Assert.StartsWith("ERROR (rolled back): No category for task 2 (task category 8)", aborted.error);

            // The aborted run kept nothing, so this run migrates both tasks again, and only task 2
            // needs fallback 30.
            var (code, output, _) = Run(noDefault.Replace("{ \"organisationId\": 1,", "{ \"organisationId\": 1, \"fallbackCategoryId\": 30,"), "--commit");
            Assert.Equal(0, code);
            Assert.Contains("1 task(s) used FALLBACK category 30 (old ids: 2)", output);
            Assert.Equal(new[] { "1|12", "2|30" }, Query("SELECT temp_old_task_id, category_id FROM action_trackers ORDER BY 1"));
        }

        [Fact]
        public void StatePrefersCategoryThenGenericThenDefaultThenFallback()
        {
            // Category 12 has its own "open"; task 3's status is unmapped and task 4's maps to a
            // name nobody has, so both take the default state, found generically.
            Exec(Rows + @"
INSERT INTO workflow_configurations (id,organisation_id,module_id) VALUES (2,1,103);
INSERT INTO workflow_configuration_discriminators (configuration_id,dimension_key,dimension_value) VALUES (2,'CategoryTypeId','12');
INSERT INTO workflow_states (configuration_id,state_name,display_name,type_id) VALUES (2,'open','Open (12)',5);
INSERT INTO tasks (id, organisation_id, site_id, task_status, category_id, created_by) VALUES (3,1,5,9,8,9), (4,1,5,3,8,9);");
            // Adding status 3 mapped to "Gone" gives task 4 a mapped name that no workflow state
            // has.
            string config = Config.Replace(@"{ ""taskStatusId"": 2,", @"{ ""taskStatusId"": 3, ""state"": ""Gone"" }, { ""taskStatusId"": 2,");

            Assert.Equal(0, Run(config, "--commit").code);
            // Task 1 takes "Open (12)" with type 5 from configuration 2, whose CategoryTypeId
            // discriminator is 12, instead of configuration 1's generic "Open".
            Assert.Equal(new[] { "1|Open (12)|5", "2|In Progress|2", "3|Open|1", "4|Open|1" }, Query(
                "SELECT temp_old_task_id, action_tracker_state, action_tracker_state_type_id FROM action_trackers ORDER BY 1"));

            // Tasks 1 to 4 are now flagged, so only task 5 runs; its status 3 still maps to
            // "Gone".
            Exec("INSERT INTO tasks (id, organisation_id, site_id, task_status, category_id, created_by) VALUES (5,1,5,3,8,9);");
            // Both "Gone" and the default "Nowhere" fail to resolve, so task 5 ends at the
            // fallback name and type.
            string noDefault = config.Replace(@"""defaultState"": { ""state"": ""Open"" }",
                @"""defaultState"": { ""state"": ""Nowhere"" }, ""fallbackStateTypeId"": 7, ""fallbackState"": ""Parked""");
            var (code, output, _) = Run(noDefault, "--commit");
            Assert.Equal(0, code);
            Assert.Contains("1 task(s) used FALLBACK state_type 7 (old ids: 5)", output);
            Assert.Equal(new[] { "Parked|7" }, Query(
                "SELECT action_tracker_state, action_tracker_state_type_id FROM action_trackers WHERE temp_old_task_id = 5"));
        }

        [Fact]
        public void MultiSelectAnswersKeepEveryOptionSingleChoiceKeepsTheFirst()
        {
            // Both tasks answer the single-choice "Safe?" twice and the multi-select "Tools?" with
            // both options, read through the template (task 1) and the built JSON (task 2).
            Exec(Rows + @"
INSERT INTO task_checklists (id,question,question_type,is_mandatory,multi_select,display_order) VALUES (3,'Tools?','MCQ',0,1,3);
INSERT INTO task_checklist_options (id,checklist_id,label,display_order) VALUES (12,3,'Saw',1),(13,3,'Drill',2);
INSERT INTO task_checklist_responses (id,task_id,checklist_id) VALUES (4,1,3),(5,2,3);
INSERT INTO task_checklist_response_answers (response_id,option_id) VALUES (1,11),(3,10),(4,13),(4,12),(5,13),(5,12);
UPDATE category_configurations SET configuration = REPLACE(configuration, ']}]}', ',
  {""Check"":""Tools?"",""Type"":""multiselect"",""CheckOptions"":[{""OptionId"":7,""OptionText"":""saw""},{""OptionId"":8,""OptionText"":""drill""}]}]}]}');");

            // Task 1's response 1 now answers 10 and then 11, and task 2's response 3 answers 11
            // and then 10.
            Assert.Equal(0, Run(Config, "--commit").code);

            string[] checks = Query("SELECT k.checks FROM action_tracker_checks k JOIN action_trackers a ON a.id = k.action_tracker_id ORDER BY a.temp_old_task_id");
            var templated = JObject.Parse(checks[0])["Sections"][0]["Checks"];
            // Formatting.None keeps the quotes, showing the single-choice value is the string "1",
            // from the first answer, option 10.
            Assert.Equal("\"1\"", templated[1]["Value"].ToString(Newtonsoft.Json.Formatting.None));
            // Answers 13 (Drill) and then 12 (Saw) come out as template options 8 and 7, in answer
            // order rather than sorted.
            Assert.Equal("[8,7]", templated[3]["Value"].ToString(Newtonsoft.Json.Formatting.None));
            var built = JObject.Parse(checks[1])["Sections"][0]["Checks"];
            Assert.Equal("\"11\"", built[0]["Value"].ToString(Newtonsoft.Json.Formatting.None));
            // Without a template the type comes from the question's multi_select flag, and the
            // values stay raw option ids in answer order.
            Assert.Equal("multiselect", (string)built[1]["Type"]);
            Assert.Equal("[13,12]", built[1]["Value"].ToString(Newtonsoft.Json.Formatting.None));
        }
    }
}
