/*
 * Moves one organisation's active, not-yet-migrated tasks into the action tracker tables inside a
 * single transaction, then commits it or rolls it back. Main reads the config, validates it and
 * loads workflow states into a StateResolver. It then runs five steps in a fixed order.
 * MigrateParents inserts one action_trackers row per task and records the old task id in
 * temp_old_task_id. The checks, assignee and attachment steps join back to tasks through that
 * column. MarkMigrated runs last, because the earlier steps select tasks by is_task_migrated = 0
 * and would find none once the flag is set.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MySql.Data.MySqlClient;

namespace ActionTrackerMigrator
{
    /// <summary>
    /// Migrates Tasks -> Action Tracker, with EVERY value/parameter driven from an
    /// external config file.
    ///
    /// Run  :  dotnet run -- --config action-tracker-config.json --commit
    /// (omit --commit for a safe dry-run)
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Used only when no --conn argument is given.
        /// </summary>
        private const string DefaultConn =
            "Server=localhost;Port=3306;Database=sandbox;Uid=root;Pwd=<password>;CharSet=utf8;SslMode=None";
        /// <summary>
        /// Relative path, so it is resolved against the process working directory.
        /// </summary>
        private const string DefaultConfigPath = "action-tracker-config.json";
        /// <summary>
        /// Applied when the config's WorkflowModuleId is zero or negative, which includes when the
        /// key is missing from the JSON.
        /// </summary>
        private const int DefaultWorkflowModuleId = 103;

        /// <summary>
        /// Returns 0 after a successful commit or dry run. Returns 1 for a missing config file,
        /// unparsable JSON, a failed validation or any exception during the migration.
        /// </summary>
        private static int Main(string[] args)
        {
            // Options are matched by exact, case-sensitive string comparison against the raw
            // argument array.
            string conn = GetArg(args, "--conn", DefaultConn);
            string configPath = GetArg(args, "--config", DefaultConfigPath);
            // A dry run still executes every INSERT and UPDATE, so the counts it prints are real
            // row counts that are then discarded by the rollback.
            bool commit = HasFlag(args, "--commit");

            // Checked before parsing so a wrong path gives a clear message instead of an IO
            // exception text.
            if (!File.Exists(configPath))
            {
                Console.Error.WriteLine("Config file not found: " + configPath);
                return 1;
            }

            MigrationConfig cfg;
            try
            {
                // Newtonsoft matches JSON keys to properties case-insensitively by default, so
                // camelCase keys such as "organisationId" fill these PascalCase properties. Keys
                // that are absent leave ints at 0 and references at null. That is why later checks
                // treat values of 0 or less as unset.
                cfg = JsonConvert.DeserializeObject<MigrationConfig>(File.ReadAllText(configPath));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Invalid config JSON: " + ex.Message);
                return 1;
            }

            // Validate returns null when the config is usable; otherwise it returns a message and
            // the program exits before opening any connection.
            string problem = Validate(cfg);
            if (problem != null)
            {
                Console.Error.WriteLine("Config error: " + problem);
                return 1;
            }

            int wfModuleId = cfg.WorkflowModuleId > 0 ? cfg.WorkflowModuleId : DefaultWorkflowModuleId;
            Console.WriteLine($"== Action-tracker migrator ==  config={configPath}  org={cfg.OrganisationId}  " +
                              $"workflowModule={wfModuleId}  " +
                              $"categories(map={cfg.CategoryMap?.Count ?? 0}, default={cfg.DefaultCategoryId})  " +
                              $"statuses={cfg.StatusMap?.Count ?? 0}  mode={(commit ? "COMMIT" : "DRY-RUN")}");

            try
            {
                // The connection and transaction are disposed on every exit path, including the
                // early return after commit or rollback.
                using (var c = new MySqlConnection(conn))
                {
                    c.Open();
                    // Every command below is created with this transaction, so all steps succeed
                    // or fail together.
                    using (var tx = c.BeginTransaction())
                    {
                        try
                        {
                            // States are loaded once up front, because MigrateParents resolves a
                            // state for every task and querying per task would repeat the same two
                            // queries.
                            StateResolver resolver = LoadStateResolver(c, tx, cfg.OrganisationId, wfModuleId);
                            Console.WriteLine($"  workflow state entries loaded: {resolver.Count}");

                            // This step must run first: the checks, assignees and attachments
                            // steps find their rows by joining on the temp_old_task_id values it
                            // writes.
                            int parents   = MigrateParents(c, tx, cfg, resolver);
                            Console.WriteLine($"  [1] action_trackers        inserted: {parents}");

                            int checks    = MigrateChecks(c, tx, cfg);
                            Console.WriteLine($"  [2] action_tracker_checks  inserted: {checks}");

                            int asg       = MigrateAssignees(c, tx, cfg);
                            Console.WriteLine($"  [3] assignees              inserted: {asg}");

                            int att       = MigrateAttachments(c, tx, cfg);
                            Console.WriteLine($"  [4] attachments            inserted: {att}");

                            // Must stay last, because the checks step reads task_assignees and
                            // checklist responses through tasks filtered by is_task_migrated = 0.
                            int done      = MarkMigrated(c, tx, cfg);
                            Console.WriteLine($"  [5] tasks flagged migrated: {done}");

                            // Rolling back on the non-commit path is what makes the dry run leave
                            // the database untouched.
                            if (commit) { tx.Commit(); Console.WriteLine("COMMITTED."); }
                            else { tx.Rollback(); Console.WriteLine("DRY-RUN: rolled back. Pass --commit to keep."); }
                            // Any exception from a step lands in this catch, which rolls back and
                            // rethrows. The outer catch then prints the message and returns 1.
                            return 0;
                        }
                        catch { tx.Rollback(); throw; }
                    }
                }
            }
            catch (Exception ex)
            {
                // By the time control reaches here, the inner catch has already rolled the
                // transaction back, or the connection never opened.
                Console.Error.WriteLine("ERROR (rolled back): " + ex.Message);
                return 1;
            }
        }

        // ----------------- validation -----------------

        private static string Validate(MigrationConfig cfg)
        {
            // Checks run in order and the first failing one is reported. A null cfg comes from
            // JSON text such as "null" or an empty file.
            if (cfg == null) return "config is empty.";
            if (cfg.OrganisationId <= 0)   return "organisationId is required.";
            if (cfg.StatusMap == null || cfg.StatusMap.Count == 0)
                return "statusMap must have at least one entry.";
            if (cfg.DefaultState == null || string.IsNullOrWhiteSpace(cfg.DefaultState.State))
                return "defaultState.state is required.";

            // FallbackCategoryId alone does not satisfy this check. A config needs a non-empty
            // categoryMap or a positive defaultCategoryId, even though MigrateParents would also
            // accept the fallback.
            bool hasCategoryConfig = (cfg.CategoryMap != null && cfg.CategoryMap.Count > 0) || cfg.DefaultCategoryId > 0;
            if (!hasCategoryConfig) return "provide categoryMap and/or defaultCategoryId.";

            return null;
        }

        // ----------------- 0. Workflow state resolver (name -> state_type_id) -----------------

        private static StateResolver LoadStateResolver(MySqlConnection c, MySqlTransaction tx, int org, int moduleId)
        {
            // Two passes fill the resolver. Section A adds states scoped to a category through the
            // CategoryTypeId discriminator. Section B adds states from configurations that have no
            // such discriminator, so they apply to any category. Only active rows with a non-null
            // type_id are read.
            var r = new StateResolver();

            // Section A: states belonging to a configuration that is discriminated by CategoryTypeId.
            // These are the task-category-scoped states we need.
            const string qA = @"
SELECT d.dimension_value AS category_id, ws.state_name, ws.display_name, ws.type_id
FROM workflow_configurations wc
JOIN workflow_configuration_discriminators d
     ON d.configuration_id = wc.id AND d.status = 1 AND d.dimension_key = 'CategoryTypeId'
JOIN workflow_states ws ON ws.configuration_id = wc.id AND ws.status = 1
WHERE wc.organisation_id = @org AND wc.module_id = @mod AND wc.status = 1
  AND ws.type_id IS NOT NULL;";
            using (var cmd = new MySqlCommand(qA, c, tx))
            {
                cmd.Parameters.AddWithValue("@org", org);
                cmd.Parameters.AddWithValue("@mod", moduleId);
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                    {
                        int cat;
                        // dimension_value is read as a string and parsed. Rows whose value is null
                        // or not an integer are skipped rather than failing the run.
                        if (!int.TryParse(rd.IsDBNull(0) ? null : rd.GetString(0), out cat)) continue;
                        // When two rows share a category and a normalised name, the later row
                        // overwrites the earlier one in the resolver.
                        r.AddCategory(cat,
                                      rd.IsDBNull(1) ? null : rd.GetString(1),
                                      rd.IsDBNull(2) ? null : rd.GetString(2),
                                      Convert.ToInt32(rd.GetValue(3)));
                    }
            }

            // Section B: fallback for configs with no category discriminator
            const string qB = @"
SELECT ws.state_name, ws.display_name, ws.type_id
FROM workflow_configurations wc
JOIN workflow_states ws ON ws.configuration_id = wc.id AND ws.status = 1
WHERE wc.organisation_id = @org AND wc.module_id = @mod AND wc.status = 1
  AND ws.type_id IS NOT NULL
  AND NOT EXISTS (SELECT 1 FROM workflow_configuration_discriminators d
                  WHERE d.configuration_id = wc.id AND d.status = 1 AND d.dimension_key = 'CategoryTypeId');";
            // The NOT EXISTS clause keeps configurations that have a category discriminator out of
            // the generic set, so a category-specific state cannot leak into other categories.
            using (var cmd = new MySqlCommand(qB, c, tx))
            {
                cmd.Parameters.AddWithValue("@org", org);
                cmd.Parameters.AddWithValue("@mod", moduleId);
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                        r.AddGeneric(
                            rd.IsDBNull(0) ? null : rd.GetString(0),
                            rd.IsDBNull(1) ? null : rd.GetString(1),
                            Convert.ToInt32(rd.GetValue(2)));
            }
            return r;
        }

        // ----------------- 1. parents -----------------

        private static int MigrateParents(MySqlConnection c, MySqlTransaction tx, MigrationConfig cfg, StateResolver resolver)
        {
            // If the config repeats a TaskCategoryId, the last entry wins. For example, entries
            // 7→12 and then 7→15 map category 7 to 15.
            var catMap = new Dictionary<int, int>();                 // task category -> at category
            if (cfg.CategoryMap != null)
                foreach (var m in cfg.CategoryMap) catMap[m.TaskCategoryId] = m.CategoryId;

            // Duplicate TaskStatusId entries also resolve to the last one listed.
            var statusMap = new Dictionary<int, string>();           // task status -> at state name
            foreach (var m in cfg.StatusMap) statusMap[m.TaskStatusId] = m.State;

            // Every matching task is read into memory before any insert, because a reader must be
            // closed before other commands run on the same connection.
            var tasks = new List<TaskRow>();
            const string sql = @"
SELECT t.id, t.task_uid, t.site_id, t.task_description, t.priority, t.task_status, t.due_date,
       t.created_by, t.created_on, t.modified_by, t.modified_on, t.category_id, t.is_parent, t.parent_task_id
FROM tasks t
WHERE t.organisation_id = @org AND t.is_task_migrated = 0 AND t.status = 1;";
            using (var cmd = new MySqlCommand(sql, c, tx))
            {
                cmd.Parameters.AddWithValue("@org", cfg.OrganisationId);
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) tasks.Add(new TaskRow
                    {
                        Id = Convert.ToInt32(r.GetValue(0)),
                        Uid = r.IsDBNull(1) ? null : r.GetString(1),
                        SiteId = Convert.ToInt32(r.GetValue(2)),
                        Description = r.IsDBNull(3) ? null : r.GetString(3),
                        Priority = r.IsDBNull(4) ? (int?)null : Convert.ToInt32(r.GetValue(4)),
                        TaskStatus = r.IsDBNull(5) ? 0 : Convert.ToInt32(r.GetValue(5)),
                        DueDate = r.IsDBNull(6) ? (DateTime?)null : r.GetDateTime(6),
                        CreatedBy = Convert.ToInt32(r.GetValue(7)),
                        CreatedOn = r.IsDBNull(8) ? DateTime.Now : r.GetDateTime(8),
                        ModifiedBy = r.IsDBNull(9) ? 0 : Convert.ToInt32(r.GetValue(9)),
                        ModifiedOn = r.IsDBNull(10) ? DateTime.Now : r.GetDateTime(10),
                        CategoryId = r.IsDBNull(11) ? 0 : Convert.ToInt32(r.GetValue(11)),
                        IsParent = r.IsDBNull(12) ? 0 : Convert.ToInt32(r.GetValue(12)),
                        ParentTaskId = r.IsDBNull(13) ? (int?)null : Convert.ToInt32(r.GetValue(13)),
                    });
            }

            // These lists collect old task ids only for the warning lines printed after the loop.
            var fallbackCatTasks = new List<int>();
            var fallbackStateTasks = new List<int>();
            int inserted = 0;

            // Category choice follows a fixed order: the categoryMap entry, then a positive
            // DefaultCategoryId, then a positive FallbackCategoryId, which is also recorded. For
            // example, with map {7→12}, default 0 and fallback 30, category 7 gives 12 and
            // category 9 gives 30. If none applies, the exception aborts and rolls back the whole
            // run.
            foreach (var t in tasks)
            {
                // category
                int? catId = catMap.TryGetValue(t.CategoryId, out int mc)
                    ? mc
                    : (cfg.DefaultCategoryId > 0 ? cfg.DefaultCategoryId : (int?)null);

                // The fallback is reached only when there is no map hit and DefaultCategoryId is 0
                // or less.
                if (catId == null && cfg.FallbackCategoryId > 0)
                { catId = cfg.FallbackCategoryId; fallbackCatTasks.Add(t.Id); }

                // A single unresolvable task fails the entire migration instead of being skipped.
                if (catId == null)
                    throw new Exception($"No category for task {t.Id} (task category {t.CategoryId}). " +
                                        "Add categoryMap/defaultCategoryId/fallbackCategoryId.");

                // state name
                string taskState = statusMap.TryGetValue(t.TaskStatus, out string sn) ? sn : cfg.DefaultState.State;

                // state_type_id (strict: exact state within category -> generic -> safe-net)
                int? stypeId;
                // The task's status is mapped to a state name, or to DefaultState.State when
                // unmapped. A null task_status was read as 0, so it uses an entry for status 0 if
                // one exists.
                string atState;
                // Resolve tries the category-specific state first and then the generic one. A
                // second call retries with the configured default state name before the fallback
                // values are used.
                var hit = resolver.Resolve(catId.Value, taskState);
                if (hit == null) hit = resolver.Resolve(catId.Value, cfg.DefaultState.State);

                // atState takes the resolver's stored name, which prefers the display name. For
                // example, a task mapped to "open" whose state row has display name "Open Item" is
                // stored as "Open Item".
                if (hit != null)
                {
                    atState = hit.Value.name ?? taskState;
                    stypeId = hit.Value.typeId;
                }
                else if (cfg.FallbackStateTypeId > 0)
                {
                    // A blank FallbackState keeps the mapped task state name as the stored text,
                    // while the type id comes from FallbackStateTypeId.
                    atState = string.IsNullOrWhiteSpace(cfg.FallbackState) ? taskState : cfg.FallbackState;
                    stypeId = cfg.FallbackStateTypeId;
                    fallbackStateTasks.Add(t.Id);
                }
                else
                    throw new Exception($"Cannot resolve state for task {t.Id} (category={catId}, state='{taskState}'). " +
                                        "Fix the name or set fallbackStateTypeId.");

                // temp_old_task_id keeps the legacy task id so later steps can link new rows back
                // to tasks. parent_task_id is written with the legacy parent id at first and
                // rewritten by the UPDATE below.
                const string ins = @"
INSERT INTO action_trackers
    (organisation_id, site_id, category_id, uid, description, action_tracker_state, reported_by,
     action_tracker_timestamp, due_date, priority, created_on, modified_on, created_by, modified_by,
     status, action_tracker_state_type_id, is_parent, parent_task_id, temp_old_task_id)
VALUES (@org, @site, @cat, @uid, @desc, @state, @repby, @ts, @due, @prio, @con, @mon, @cb, @mb,
        1, @stype, @isparent, @parent, @oldid);";
                using (var cmd = new MySqlCommand(ins, c, tx))
                {
                    cmd.Parameters.AddWithValue("@org", cfg.OrganisationId);
                    cmd.Parameters.AddWithValue("@site", t.SiteId);
                    cmd.Parameters.AddWithValue("@cat", catId.Value);
                    // Nullable columns receive DBNull when the value is null; AddWithValue would
                    // not convert a C# null into SQL NULL.
                    cmd.Parameters.AddWithValue("@uid", (object)t.Uid ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@desc", (object)t.Description ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@state", atState);
                    cmd.Parameters.AddWithValue("@repby", t.CreatedBy);
                    // created_on and the tracker timestamp both take CreatedOn. When the task's
                    // created_on was NULL, this is the time the row was read, not the original
                    // time.
                    cmd.Parameters.AddWithValue("@ts", t.CreatedOn);
                    cmd.Parameters.AddWithValue("@due", t.DueDate.HasValue ? (object)t.DueDate.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@prio", t.Priority.HasValue ? (object)t.Priority.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@con", t.CreatedOn);
                    cmd.Parameters.AddWithValue("@mon", t.ModifiedOn);
                    cmd.Parameters.AddWithValue("@cb", t.CreatedBy);
                    cmd.Parameters.AddWithValue("@mb", t.ModifiedBy);
                    cmd.Parameters.AddWithValue("@stype", stypeId.HasValue ? (object)stypeId.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@isparent", t.IsParent);
                    cmd.Parameters.AddWithValue("@parent", t.ParentTaskId.HasValue ? (object)t.ParentTaskId.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@oldid", t.Id);
                    // Adds the affected-row count, which is 1 per successful insert.
                    inserted += cmd.ExecuteNonQuery();
                }
            }

            // Runs after every insert, because a child's parent may appear later in the task list.
            // The join swaps each legacy parent id for the new id of the row whose
            // temp_old_task_id equals it. Children with no such parent row are not matched by the
            // join and keep their value. Only children of this run's tasks, which are not yet
            // flagged migrated, are rewritten; earlier runs' children already hold new ids.
            const string upd = @"
UPDATE action_trackers child
JOIN action_trackers parent ON parent.temp_old_task_id = child.parent_task_id
   AND parent.organisation_id = child.organisation_id
SET child.parent_task_id = parent.id
WHERE child.organisation_id = @org AND child.temp_old_task_id IS NOT NULL AND child.parent_task_id IS NOT NULL
  AND child.temp_old_task_id IN (SELECT id FROM tasks WHERE organisation_id = @org AND is_task_migrated = 0 AND status = 1);";
            using (var cmd = new MySqlCommand(upd, c, tx))
            {
                cmd.Parameters.AddWithValue("@org", cfg.OrganisationId);
                cmd.ExecuteNonQuery();
            }

            // Warnings list the legacy ids so the affected tasks can be found after the run.
            if (fallbackCatTasks.Count > 0)
                Console.WriteLine($"  !  {fallbackCatTasks.Count} task(s) used FALLBACK category {cfg.FallbackCategoryId} (old ids: {string.Join(", ", fallbackCatTasks)}).");
            if (fallbackStateTasks.Count > 0)
                Console.WriteLine($"  !  {fallbackStateTasks.Count} task(s) used FALLBACK state_type {cfg.FallbackStateTypeId} (old ids: {string.Join(", ", fallbackStateTasks)}).");
            return inserted;
        }

        // ----------------- 2. checks / checklists -----------------

        private static int MigrateChecks(MySqlConnection c, MySqlTransaction tx, MigrationConfig cfg)
        {
            // Maps are built from action_trackers rows of the organisation whose temp_old_task_id
            // is a task not yet flagged migrated, i.e. the rows of this run. They map the old task
            // id to the new tracker id and to the new category_id.
            var taskToAtId = new Dictionary<int, int>();
            var taskToCat = new Dictionary<int, int>();
            using (var cmd = new MySqlCommand(
                "SELECT temp_old_task_id, id, category_id FROM action_trackers WHERE organisation_id=@org AND temp_old_task_id IS NOT NULL" +
                " AND temp_old_task_id IN (SELECT id FROM tasks WHERE organisation_id = @org AND is_task_migrated = 0 AND status = 1)", c, tx))
            {
                cmd.Parameters.AddWithValue("@org", cfg.OrganisationId);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        // These maps are filled from the rows the parents step inserted in this
                        // same transaction, so they are visible here even in a dry run.
                        int oldTid = Convert.ToInt32(r.GetValue(0));
                        taskToAtId[oldTid] = Convert.ToInt32(r.GetValue(1));
                        // Category templates are later looked up by this new category id.
                        if (!r.IsDBNull(2)) taskToCat[oldTid] = Convert.ToInt32(r.GetValue(2)); // new category_id
                    }
            }

            // new category_id -> JSON template
            var catConfig = new Dictionary<int, string>();
            // Skipped when there are no categories, since MySQL rejects an empty IN () list.
            if (taskToCat.Count > 0)
            {
                // The HashSet removes duplicate ids. The list consists only of integers read from
                // the database, joined with commas.
                string inList = string.Join(",", new HashSet<int>(taskToCat.Values));
                using (var cmd = new MySqlCommand(
                    "SELECT id, configuration FROM category_configurations WHERE status=1 AND id IN (" + inList + ")", c, tx))
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        if (!r.IsDBNull(1)) catConfig[Convert.ToInt32(r.GetValue(0))] = r.GetString(1);
            }

            // assignee per task (first assignee — used to fill the "Assigned to" check)
            var taskAssignee = new Dictionary<int, int>();
            // Rows are ordered by ta.id so that only the lowest-id active assignee of each task is
            // kept for the "Assigned to" check.
            using (var cmd = new MySqlCommand(@"
SELECT ta.task_id, ta.user_id FROM task_assignees ta
JOIN tasks t ON t.id = ta.task_id
WHERE t.organisation_id = @org AND t.is_task_migrated = 0 AND t.status = 1 AND ta.status = 1
ORDER BY ta.id", c, tx))
            {
                cmd.Parameters.AddWithValue("@org", cfg.OrganisationId);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        int tid = Convert.ToInt32(r.GetValue(0));
                        // Later assignees of the same task are ignored here, but MigrateAssignees
                        // still copies all of them.
                        if (!taskAssignee.ContainsKey(tid)) taskAssignee[tid] = Convert.ToInt32(r.GetValue(1));
                    }
            }

            // checklist option labels
            var optionsByChecklist = new Dictionary<int, List<(int optId, string label)>>();
            // Only options of checklists that some pending task actually answered are loaded. They
            // are ordered so that the generic fallback JSON lists options in display order.
            using (var cmd = new MySqlCommand(@"
SELECT o.checklist_id, o.id, o.label
FROM task_checklist_options o
WHERE o.status = 1 AND o.checklist_id IN (
    SELECT DISTINCT r.checklist_id FROM task_checklist_responses r
    JOIN tasks t ON t.id = r.task_id
    WHERE t.organisation_id = @org AND t.is_task_migrated = 0 AND t.status = 1)
ORDER BY o.checklist_id, o.display_order, o.id;", c, tx))
            {
                cmd.Parameters.AddWithValue("@org", cfg.OrganisationId);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        int cl = Convert.ToInt32(r.GetValue(0));
                        List<(int, string)> lst;
                        if (!optionsByChecklist.TryGetValue(cl, out lst))
                            optionsByChecklist[cl] = lst = new List<(int, string)>();
                        // A null label becomes an empty string, and MapOptionValue later skips
                        // empty labels.
                        lst.Add((Convert.ToInt32(r.GetValue(1)), r.IsDBNull(2) ? "" : r.GetString(2)));
                    }
            }

            // responses
            var respMap = new Dictionary<int, List<Question>>();
            // Indexed by (old task, checklist) so that the many answer rows produced by the LEFT
            // JOIN fold into one Question per checklist per task.
            var respIndex = new Dictionary<(int taskOld, int checklist), Question>();
            const string qa = @"
SELECT r.task_id, cl.id AS checklist_id, cl.question, cl.question_type, cl.is_mandatory, cl.multi_select, cl.display_order,
       a.text_value, a.option_id
FROM task_checklist_responses r
JOIN tasks t ON t.id = r.task_id
JOIN task_checklists cl ON cl.id = r.checklist_id
LEFT JOIN task_checklist_response_answers a ON a.response_id = r.id
WHERE t.organisation_id = @org AND t.is_task_migrated = 0 AND t.status = 1
ORDER BY r.task_id, cl.display_order, cl.id, a.id;";
            using (var cmd = new MySqlCommand(qa, c, tx))
            {
                cmd.Parameters.AddWithValue("@org", cfg.OrganisationId);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        int taskOld = Convert.ToInt32(r.GetValue(0));
                        int checklist = Convert.ToInt32(r.GetValue(1));
                        Question q;
                        // The first row seen for a pair creates the Question. The query's ORDER BY
                        // makes respMap list questions by checklist display order.
                        if (!respIndex.TryGetValue((taskOld, checklist), out q))
                        {
                            q = new Question
                            {
                                ChecklistId = checklist,
                                Text = r.IsDBNull(2) ? "" : r.GetString(2),
                                QType = r.IsDBNull(3) ? "FREETEXT" : r.GetString(3),
                                Mandatory = r.IsDBNull(4) ? 0 : Convert.ToInt32(r.GetValue(4)),
                                Multi = r.IsDBNull(5) ? 0 : Convert.ToInt32(r.GetValue(5)),
                            };
                            respIndex[(taskOld, checklist)] = q;
                            List<Question> lst;
                            if (!respMap.TryGetValue(taskOld, out lst))
                                respMap[taskOld] = lst = new List<Question>();
                            lst.Add(q);
                        }
                        // A response with no answer rows still yields a Question, with both answer
                        // lists empty. Empty text answers are dropped.
                        if (!r.IsDBNull(7)) { string t = r.GetString(7); if (!string.IsNullOrEmpty(t)) q.TextAnswers.Add(t); }
                        // A single answer row can contribute both a text value and an option id.
                        if (!r.IsDBNull(8)) q.OptionAnswers.Add(Convert.ToInt32(r.GetValue(8)));
                    }
            }

            int inserted = 0;
            // Every tracker of this run gets exactly one checks row, including trackers with no checklist
            // responses; these get an empty question list.
            foreach (var kv in taskToAtId)
            {
                int oldTid = kv.Key, atId = kv.Value;
                List<Question> qs;
                respMap.TryGetValue(oldTid, out qs);
                if (qs == null) qs = new List<Question>();

                string checksJson = null;
                int newCat;
                string tmpl;
                // The template path is used only when the tracker has a category whose active
                // configuration JSON was loaded.
                if (taskToCat.TryGetValue(oldTid, out newCat) && catConfig.TryGetValue(newCat, out tmpl))
                {
                    JObject root = null;
                    // A template that is not valid JSON is swallowed here, and the task falls
                    // through to the generic JSON below.
                    try { root = JObject.Parse(tmpl); } catch { root = null; }
                    if (root != null)
                    {
                        // Questions are keyed by trimmed, lower-case text. When two questions
                        // share the same text, the first in display order wins.
                        var byLabel = new Dictionary<string, Question>();
                        foreach (var q in qs)
                        {
                            string key = (q.Text ?? "").Trim().ToLowerInvariant();
                            if (key.Length > 0 && !byLabel.ContainsKey(key)) byLabel[key] = q;
                        }
                        // The assigned value is null when the task has no active assignee, and the
                        // assigned-user check is then left as the template has it.
                        int? assigned = taskAssignee.TryGetValue(oldTid, out int a) ? (int?)a : null;
                        // InjectValues edits root in place, and the serialised result replaces the
                        // template text.
                        InjectValues(root, byLabel, optionsByChecklist, assigned);
                        checksJson = root.ToString(Newtonsoft.Json.Formatting.None);
                    }
                }
                // This is reached when there is no category, no template or an unparsable
                // template.
                if (checksJson == null)
                    checksJson = BuildChecksJson(qs, optionsByChecklist);   // fallback: checklist-only generic

                // created_by and modified_by are written as 0, and the timestamps are the database
                // NOW() at insert time.
                const string ins = "INSERT INTO action_tracker_checks (action_tracker_id, organisation_id, checks, created_on, modified_on, created_by, modified_by, status) " +
                                   "VALUES (@iid, @org, @checks, NOW(), NOW(), 0, 0, 1);";
                using (var cmd = new MySqlCommand(ins, c, tx))
                {
                    cmd.Parameters.AddWithValue("@iid", atId);
                    cmd.Parameters.AddWithValue("@org", cfg.OrganisationId);
                    cmd.Parameters.AddWithValue("@checks", checksJson);
                    inserted += cmd.ExecuteNonQuery();
                }
            }
            return inserted;
        }

        /// <summary>
        /// Walks the category template's Sections[].Checks[].
        /// Fills: assigned-to user (by actorKey/label) + Value for every check whose label matches a migrated response.
        /// Option-like checks store the option id, resolved by matching the old response's option text
        /// against the check's CheckOptions (key by LABEL, not by number).
        /// </summary>
        private static void InjectValues(JObject root, Dictionary<string, Question> answersByLabel,
            Dictionary<int, List<(int optId, string label)>> optionsByChecklist, int? assignedUserId)
        {
            // A template without a Sections array is returned unchanged, so the stored checks
            // equal the template.
            var sections = root["Sections"] as JArray;
            if (sections == null) return;

            foreach (var section in sections.OfType<JObject>())
            {
                var checks = section["Checks"] as JArray;
                if (checks == null) continue;
                foreach (var chk in checks.OfType<JObject>())
                {
                    // Labels are trimmed here. The lookup below lower-cases them to match how
                    // MigrateChecks built its keys.
                    string label = (chk["Check"]?.ToString() ?? "").Trim();
                    // The actorKey is read from CheckConfiguration.ModuleAssociationConfiguration.
                    // Each step uses a null-conditional, so a missing level gives null.
                    string actorKey = ((chk["CheckConfiguration"] as JObject)?["ModuleAssociationConfiguration"] as JObject)?["actorKey"]?.ToString();

                    // 1) assigned-to user
                    if (assignedUserId != null &&
                        (string.Equals(actorKey, "AssignedUser", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(label, "Assigned to", StringComparison.OrdinalIgnoreCase)))
                    {
                        // The user id overwrites any template value for the matched check.
                        chk["Value"] = assignedUserId.Value;
                        // An assigned-user check is never filled from a checklist response, even
                        // when a response has the same label.
                        continue;
                    }

                    // 2) responses
                    if (answersByLabel.TryGetValue(label.ToLowerInvariant(), out Question q))
                    {
                        // A check with no Type is treated as "text".
                        if (IsOptionType(chk["Type"]?.ToString() ?? "text"))
                        {
                            var mapped = MapOptionValue(chk, q, optionsByChecklist);
                            // When no answer maps to a template option, the template's existing
                            // Value stays.
                            if (mapped != null) chk["Value"] = mapped;      // else leave default
                        }
                        else
                        {
                            // Text answers are joined with newlines. With no text answers, Value
                            // becomes JSON null and overwrites any template default.
                            chk["Value"] = q.TextAnswers.Count > 0 ? (JToken)string.Join("\n", q.TextAnswers) : JValue.CreateNull();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The type name must match exactly, so "Radio" in different case is treated as a text
        /// check.
        /// </summary>
        private static bool IsOptionType(string type)
        {
            return type == "radio" || type == "select" || type == "multiselect" || type == "dropdown" || type == "checkbox";
        }

        /// <summary>
        /// Resolve the selected option id(s) against the Json's own CheckOptions (none => null).
        /// Each *legacy* optionId is translated -> label via the old task_checklist_options table
        /// -> the Json option with the same label (case/space-insensitive) -> that id.
        /// Multiselect => JArray of all mapped ids.
        /// </summary>
        private static JToken MapOptionValue(JObject chk, Question q, Dictionary<int, List<(int optId, string label)>> optionsByChecklist)
        {
            // Without template options there is nothing to map to. Returning null leaves the
            // check's value untouched.
            var jsonOpts = chk["CheckOptions"] as JArray;
            if (jsonOpts == null || jsonOpts.Count == 0) return null;

            // legacy stays null when the checklist had no active options loaded, and every answer
            // is then skipped.
            optionsByChecklist.TryGetValue(q.ChecklistId, out List<(int optId, string label)> legacy);

            var resolvedIds = new List<int>();
            foreach (var legId in q.OptionAnswers)
            {
                // FirstOrDefault on a tuple list returns a default tuple whose label is null when
                // no legacy option has that id. Such answers are skipped.
                string lbl = legacy?.FirstOrDefault(o => o.optId == legId).label;   // legacy id -> label
                if (string.IsNullOrEmpty(lbl)) continue;

                // Only surrounding whitespace and case are ignored when matching. For example,
                // legacy label "Yes " matches template option {OptionId: 2, OptionText: "yes"},
                // giving id 2.
                var target = jsonOpts.OfType<JObject>()                               // label -> Json id
                    .FirstOrDefault(o => string.Equals((o["OptionText"]?.ToString() ?? "").Trim(),
                                                       lbl.Trim(), StringComparison.OrdinalIgnoreCase));
                // Convert.ToInt32 converts the template's OptionId token, which may be a number or
                // a numeric string.
                if (target != null) resolvedIds.Add(Convert.ToInt32(target["OptionId"]));
            }

            if (resolvedIds.Count == 0) return null;
            // A multiselect check gets an array of every mapped id. Any other option type gets
            // only the first mapped id as a string; for example, mapped ids [2, 5] on a radio
            // check give "2".
            return string.Equals(chk["Type"]?.ToString(), "multiselect", StringComparison.OrdinalIgnoreCase)
                ? (JToken)new JArray(resolvedIds.Select(x => (JToken)x))
                : (JToken)resolvedIds[0].ToString();
        }

        // ----------------- 3. assignees -----------------

        private static int MigrateAssignees(MySqlConnection c, MySqlTransaction tx, MigrationConfig cfg)
        {
            // A single INSERT ... SELECT copies every active assignee of each task of this run, one
            // row per assignee. The task assignment's created_by fills both created_by and
            // modified_by.
            const string sql = @"
INSERT INTO action_trackers_assignees
    (action_tracker_id, organisation_id, assigned_to, created_on, modified_on, created_by, modified_by, status)
SELECT at.id, at.organisation_id, ta.user_id, NOW(), NOW(), ta.created_by, ta.created_by, 1
FROM action_trackers at
JOIN task_assignees ta ON ta.task_id = at.temp_old_task_id AND ta.status = 1
WHERE at.organisation_id = @org AND at.temp_old_task_id IS NOT NULL
  AND at.temp_old_task_id IN (SELECT id FROM tasks WHERE organisation_id = @org AND is_task_migrated = 0 AND status = 1);";
            using (var cmd = new MySqlCommand(sql, c, tx))
            {
                cmd.Parameters.AddWithValue("@org", cfg.OrganisationId);
                return cmd.ExecuteNonQuery();
            }
        }

        // ----------------- 4. attachments -----------------

        private static int MigrateAttachments(MySqlConnection c, MySqlTransaction tx, MigrationConfig cfg)
        {
            // Only attachment rows are copied: each row of entity type 'Tasks' of a task of this run
            // is duplicated under 'ActionTrackers' with the new tracker id and the same path. The
            // original rows stay in place.
            const string sql = @"
INSERT INTO attachments
    (entity_type, entity_id, attachment_type, path, created, created_by, file_name)
SELECT 'ActionTrackers', at.id, a.attachment_type, a.path, a.created, a.created_by, a.file_name
FROM action_trackers at
JOIN attachments a ON a.entity_type = 'Tasks' AND a.entity_id = at.temp_old_task_id
WHERE at.organisation_id = @org AND at.temp_old_task_id IS NOT NULL
  AND at.temp_old_task_id IN (SELECT id FROM tasks WHERE organisation_id = @org AND is_task_migrated = 0 AND status = 1);";
            using (var cmd = new MySqlCommand(sql, c, tx))
            {
                cmd.Parameters.AddWithValue("@org", cfg.OrganisationId);
                return cmd.ExecuteNonQuery();
            }
        }

        // ----------------- JSON build (fallback) -----------------

        private static string BuildChecksJson(List<Question> questions, Dictionary<int, List<(int optId, string label)>> optionsByChecklist)
        {
            // Builds one "Checklist" section with a check per question, in the order given. An
            // empty list produces a section with an empty Checks array.
            var checks = new JArray();
            int idx = 0;
            foreach (var q in questions)
            {
                // Only question type "MCQ", in any case, becomes an option check. Every other
                // type, including the "FREETEXT" default, becomes a text check.
                bool isMcq = string.Equals(q.QType, "MCQ", StringComparison.OrdinalIgnoreCase);
                string type = !isMcq ? "text" : (q.Multi == 1 ? "multiselect" : "radio");

                // Id is 1-based while RowNumber is 0-based; the third question gets Id "1_3" and
                // RowNumber 2.
                var chk = new JObject
                {
                    ["Id"] = "1_" + (idx + 1), ["Check"] = q.Text, ["Type"] = type,
                    ["IsMandatory"] = q.Mandatory,
                    ["LayoutMetadata"] = new JObject { ["RowNumber"] = idx, ["ColumnOrder"] = 0, ["WidthPercentage"] = 100 }
                };

                // Here the options and values keep the legacy option ids unchanged, since there is
                // no template to map them to.
                if (isMcq)
                {
                    var opts = new JArray();
                    List<(int optId, string label)> list;
                    if (optionsByChecklist.TryGetValue(q.ChecklistId, out list))
                        foreach (var o in list) opts.Add(new JObject { ["OptionId"] = o.optId, ["OptionText"] = o.label });
                    chk["CheckOptions"] = opts;

                    // A multiselect with no answers gets an empty array, while a single-select
                    // with no answers gets null. A single-select keeps only the first answer, as a
                    // string.
                    if (q.Multi == 1) chk["Value"] = new JArray(q.OptionAnswers.Select(id => (JToken)id));
                    else chk["Value"] = q.OptionAnswers.Count > 0 ? (JToken)q.OptionAnswers[0].ToString() : JValue.CreateNull();
                }
                else
                {
                    // Text answers are joined with newlines, and an unanswered question gets null.
                    chk["Value"] = q.TextAnswers.Count > 0 ? (JToken)string.Join("\n", q.TextAnswers) : JValue.CreateNull();
                }

                checks.Add(chk);
                idx++;
            }

            // This fixed section layout is what every task without a usable category template
            // receives.
            var section = new JObject
            {
                ["SectionId"] = 1, ["SectionName"] = "Checklist", ["SectionType"] = "text",
                ["MandatoryChecksCount"] = 0, ["OrganisationId"] = null, ["Status"] = 1, ["Rank"] = 1,
                ["AllowAttachments"] = false, ["SectionFiles"] = new JArray(),
                ["FileUploadControl"] = new JObject {
                    ["IsCameraAllowed"]=false,["IsImageUploadAllowed"]=false,["IsVideoUploadAllowed"]=false,
                    ["IsAudioUploadAllowed"]=false,["IsFileUploadAllowed"]=false },
                ["Checks"] = checks, ["IsMainSection"] = false, ["AllowTaskAssociation"] = false,
                ["IsMandatoryAttachment"] = false, ["IsSectionTable"] = false,
                ["ConditionalRules"] = new JArray(), ["VisibilityRules"] = new JArray(), ["AccessControlRules"] = new JArray()
            };

            // The output is compact JSON with a single section and an empty ActorContext.
            return new JObject { ["Sections"] = new JArray { section }, ["ActorContext"] = new JArray() }.ToString(Newtonsoft.Json.Formatting.None);
        }

        // ----------------- mark migrated -----------------

        private static int MarkMigrated(MySqlConnection c, MySqlTransaction tx, MigrationConfig cfg)
        {
            // The filter matches the one MigrateParents used to select tasks. Inside this
            // transaction, the flagged set is therefore the set that was migrated.
            const string sql = "UPDATE tasks SET is_task_migrated = 1\n" +
                               " WHERE organisation_id = @org AND is_task_migrated = 0 AND status = 1;";
            using (var cmd = new MySqlCommand(sql, c, tx))
            {
                cmd.Parameters.AddWithValue("@org", cfg.OrganisationId);
                return cmd.ExecuteNonQuery();
            }
        }

        // ----------------- helpers -----------------

        private static string GetArg(string[] a, string key, string def)
        {
            // The loop stops one short of the end, so a key given as the last argument has no
            // value and the default is returned.
            for (int i = 0; i < a.Length - 1; i++) if (a[i] == key) return a[i + 1];
            return def;
        }
        private static bool HasFlag(string[] a, string key)
        {
            // A flag counts anywhere in the arguments, including in a position that is also read
            // as an option value.
            foreach (var s in a) if (s == key) return true;
            return false;
        }

        // ----------------- state resolver -----------------

        private sealed class StateResolver
        {
            /// <summary>
            /// Maps (category id, normalised name) to the state type and the name to store. Filled
            /// from Section A of LoadStateResolver.
            /// </summary>
            private readonly Dictionary<(int category, string state), (int typeId, string name)> _cat
                = new Dictionary<(int, string), (int, string)>();
            /// <summary>
            /// Maps a normalised name to the state type and the name to store for states that apply
            /// to any category. Consulted only after a category miss.
            /// </summary>
            private readonly Dictionary<string, (int typeId, string name)> _gen
                = new Dictionary<string, (int, string)>();

            /// <summary>
            /// Null becomes an empty string, then the name is trimmed and lower-cased. For example,
            /// " Open " becomes "open", so lookups ignore case and surrounding spaces.
            /// </summary>
            private static string Normalise(string s) { return (s ?? string.Empty).Trim().ToLowerInvariant(); }

            /// <summary>
            /// One state is indexed under both its state name and its display name, so a config may
            /// use either. Blank names are not indexed.
            /// </summary>
            public void AddCategory(int cat, string sName, string disp, int typeId)
            {
                // The stored name prefers the display name and falls back to the state name when
                // the display name is null.
                string name = disp ?? sName;
                if (!string.IsNullOrWhiteSpace(sName)) _cat[(cat, Normalise(sName))] = (typeId, name);
                if (!string.IsNullOrWhiteSpace(disp))  _cat[(cat, Normalise(disp))]  = (typeId, name);
            }
            /// <summary>
            /// Same indexing as AddCategory, but into the category-independent map.
            /// </summary>
            public void AddGeneric(string sName, string disp, int typeId)
            {
                string name = disp ?? sName;
                if (!string.IsNullOrWhiteSpace(sName)) _gen[Normalise(sName)] = (typeId, name);
                if (!string.IsNullOrWhiteSpace(disp))  _gen[Normalise(disp)]  = (typeId, name);
            }
            /// <summary>
            /// Returns null only when neither map has the normalised name, and MigrateParents then
            /// tries the default state or the fallback.
            /// </summary>
            public (int typeId, string name)? Resolve(int categoryId, string name)
            {
                var key = Normalise(name);
                (int, string) hit;
                // Category-specific states take priority over a generic state with the same name.
                if (_cat.TryGetValue((categoryId, key), out hit)) return hit;      // category + state
                if (_gen.TryGetValue(key, out hit)) return hit;                    // state only
                return null;
            }
            /// <summary>
            /// Counts index keys, not states: a state whose two names normalise differently counts
            /// twice, while "open"/"Open" counts once.
            /// </summary>
            public int Count { get { return _cat.Count + _gen.Count; } }
        }

        // ----------------- config model -----------------

        /// <summary>
        /// Settings for one migration run. Old task categories and statuses map to new categories
        /// and states; the default and fallback values cover entries the maps do not list.
        /// </summary>
        private sealed class MigrationConfig
        {
            /// <summary>
            /// Zero means unset for every int here; Validate requires a positive organisation id.
            /// </summary>
            public int OrganisationId { get; set; }
            /// <summary>
            /// Main applies the default when this is 0 or negative.
            /// </summary>
            public int WorkflowModuleId { get; set; }            // optional, default 103
            public int DefaultCategoryId { get; set; }
            public List<CategoryMapping> CategoryMap { get; set; }
            public int FallbackCategoryId { get; set; }
            /// <summary>
            /// Used when a task status has no StatusMap entry, and retried in Resolve when the
            /// mapped name is not found.
            /// </summary>
            public StateInfo DefaultState { get; set; }          // required
            public List<StatusMapping> StatusMap { get; set; }   // required
            public int FallbackStateTypeId { get; set; }
            public string FallbackState { get; set; }
        }
        /// <summary>
        /// One entry maps a legacy task category id to a new action tracker category id.
        /// </summary>
        private sealed class CategoryMapping { public int TaskCategoryId { get; set; } public int CategoryId { get; set; } }
        /// <summary>
        /// Pairs an old numeric task status with the name of a new workflow state.
        /// </summary>
        private sealed class StatusMapping   { public int TaskStatusId  { get; set; } public string State   { get; set; } }
        private sealed class StateInfo       { public string State       { get; set; } }

        /// <summary>
        /// One task read from the older action-tracking store.
        /// Holds one tasks row with database NULLs already replaced: 0 for ints, DateTime.Now for
        /// missing timestamps, and null for the nullable fields.
        /// </summary>
        private sealed class TaskRow
        {
            public int Id, SiteId, TaskStatus, CreatedBy, ModifiedBy, CategoryId, IsParent;
            /// <summary>
            /// Priority, parent link and due date are nullable, so a task may have none of them.
            /// </summary>
            public int? Priority, ParentTaskId;
            /// <summary>
            /// Kept as a string, unlike the integer Id.
            /// </summary>
            public string Uid, Description;
            public DateTime? DueDate;
            public DateTime CreatedOn, ModifiedOn;
        }
        /// <summary>
        /// Holds one checklist question asked of one legacy task, with every answer collected for
        /// it across answer rows.
        /// </summary>
        private sealed class Question
        {
            public int ChecklistId, Mandatory, Multi;
            public string Text, QType;
            /// <summary>
            /// The answer lists are created with the object and filled in place while MigrateChecks
            /// reads responses, so they are never null.
            /// </summary>
            public readonly List<string> TextAnswers = new List<string>();
            public readonly List<int> OptionAnswers = new List<int>();
        }
    }
}
