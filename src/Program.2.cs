using System;
using System.Collections.Generic;

namespace ActionTrackerMigrator
{
    internal static class Program
    {
        /// <summary>
        /// Settings for one migration run. Old task categories and statuses map to new categories
        /// and states; the default and fallback values cover entries the maps do not list.
        /// </summary>
        private sealed class MigrationConfig
        {
            public int OrganisationId { get; set; }
            public int WorkflowModuleId { get; set; }
            public int DefaultCategoryId { get; set; }
            public List<CategoryMapping> CategoryMap { get; set; }
            public int FallbackCategoryId { get; set; }
            public StateInfo DefaultState { get; set; }
            public List<StatusMapping> StatusMap { get; set; }
            public int FallbackStateTypeId { get; set; }
            public string FallbackState { get; set; }
        }

        private sealed class CategoryMapping
        {
            public int TaskCategoryId { get; set; }
            public int CategoryId { get; set; }
        }

        /// <summary>
        /// Pairs an old numeric task status with the name of a new workflow state.
        /// </summary>
        private sealed class StatusMapping
        {
            public int TaskStatusId { get; set; }
            public string State { get; set; }
        }

        private sealed class StateInfo
        {
            public string State { get; set; }
        }

        private sealed class Question
        {
            public int ChecklistId;
            public int Mandatory;
            public int Multi;
            public string Text;
            public string QType;
            public readonly List<string> TextAnswers;
            public readonly List<int> OptionAnswers;
        }

        /// <summary>
        /// One task read from the older action-tracking store.
        /// </summary>
        private sealed class TaskRow
        {
            public int Id;
            public int SiteId;
            public int TaskStatus;
            public int CreatedBy;
            public int ModifiedBy;
            public int CategoryId;
            public int IsParent;
            /// <summary>
            /// Priority, parent link and due date are nullable, so a task may have none of them.
            /// </summary>
            public int? Priority;
            public int? ParentTaskId;
            /// <summary>
            /// Kept as a string, unlike the integer Id.
            /// </summary>
            public string Uid;
            public string Description;
            public DateTime? DueDate;
            public DateTime CreatedOn;
            public DateTime ModifiedOn;
        }
    }
}
