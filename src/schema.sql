-- Tables and columns that Program.cs reads and writes. InnoDB, so the run's single transaction
-- can roll back. Columns that Program.cs checks for NULL are nullable.

-- Legacy tasks
CREATE TABLE tasks (
    id INT AUTO_INCREMENT PRIMARY KEY,
    organisation_id INT NOT NULL,
    site_id INT NOT NULL,
    task_uid VARCHAR(64) NULL,
    task_description TEXT NULL,
    priority INT NULL,
    task_status INT NULL,
    due_date DATETIME NULL,
    category_id INT NULL,
    is_parent TINYINT NULL,
    parent_task_id INT NULL,
    created_by INT NOT NULL,
    created_on DATETIME NULL,
    modified_by INT NULL,
    modified_on DATETIME NULL,
    is_task_migrated TINYINT NOT NULL DEFAULT 0,
    status TINYINT NOT NULL DEFAULT 1
) ENGINE=InnoDB;

CREATE TABLE task_assignees (
    id INT AUTO_INCREMENT PRIMARY KEY,
    task_id INT NOT NULL,
    user_id INT NOT NULL,
    created_by INT NOT NULL,
    status TINYINT NOT NULL DEFAULT 1
) ENGINE=InnoDB;

CREATE TABLE task_checklists (
    id INT AUTO_INCREMENT PRIMARY KEY,
    question TEXT NULL,
    question_type VARCHAR(32) NULL,
    is_mandatory TINYINT NULL,
    multi_select TINYINT NULL,
    display_order INT NULL
) ENGINE=InnoDB;

CREATE TABLE task_checklist_options (
    id INT AUTO_INCREMENT PRIMARY KEY,
    checklist_id INT NOT NULL,
    label VARCHAR(255) NULL,
    display_order INT NULL,
    status TINYINT NOT NULL DEFAULT 1
) ENGINE=InnoDB;

CREATE TABLE task_checklist_responses (
    id INT AUTO_INCREMENT PRIMARY KEY,
    task_id INT NOT NULL,
    checklist_id INT NOT NULL
) ENGINE=InnoDB;

CREATE TABLE task_checklist_response_answers (
    id INT AUTO_INCREMENT PRIMARY KEY,
    response_id INT NOT NULL,
    text_value TEXT NULL,
    option_id INT NULL
) ENGINE=InnoDB;

-- Shared by both: rows of entity type 'Tasks' are copied as 'ActionTrackers'
CREATE TABLE attachments (
    id INT AUTO_INCREMENT PRIMARY KEY,
    entity_type VARCHAR(64) NOT NULL,
    entity_id INT NOT NULL,
    attachment_type VARCHAR(64) NULL,
    path VARCHAR(1024) NULL,
    file_name VARCHAR(255) NULL,
    created DATETIME NULL,
    created_by INT NULL
) ENGINE=InnoDB;

-- Workflow states and category templates
CREATE TABLE workflow_configurations (
    id INT AUTO_INCREMENT PRIMARY KEY,
    organisation_id INT NOT NULL,
    module_id INT NOT NULL,
    status TINYINT NOT NULL DEFAULT 1
) ENGINE=InnoDB;

CREATE TABLE workflow_configuration_discriminators (
    id INT AUTO_INCREMENT PRIMARY KEY,
    configuration_id INT NOT NULL,
    dimension_key VARCHAR(64) NOT NULL,
    dimension_value VARCHAR(64) NULL,
    status TINYINT NOT NULL DEFAULT 1
) ENGINE=InnoDB;

CREATE TABLE workflow_states (
    id INT AUTO_INCREMENT PRIMARY KEY,
    configuration_id INT NOT NULL,
    state_name VARCHAR(128) NULL,
    display_name VARCHAR(128) NULL,
    type_id INT NULL,
    status TINYINT NOT NULL DEFAULT 1
) ENGINE=InnoDB;

CREATE TABLE category_configurations (
    id INT AUTO_INCREMENT PRIMARY KEY,
    configuration LONGTEXT NULL,
    status TINYINT NOT NULL DEFAULT 1
) ENGINE=InnoDB;

-- Action tracker
CREATE TABLE action_trackers (
    id INT AUTO_INCREMENT PRIMARY KEY,
    organisation_id INT NOT NULL,
    site_id INT NOT NULL,
    category_id INT NULL,
    uid VARCHAR(64) NULL,
    description TEXT NULL,
    action_tracker_state VARCHAR(128) NOT NULL,
    action_tracker_state_type_id INT NULL,
    reported_by INT NOT NULL,
    action_tracker_timestamp DATETIME NOT NULL,
    due_date DATETIME NULL,
    priority INT NULL,
    is_parent TINYINT NOT NULL,
    parent_task_id INT NULL,
    temp_old_task_id INT NULL,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    status TINYINT NOT NULL DEFAULT 1
) ENGINE=InnoDB;

CREATE TABLE action_tracker_checks (
    id INT AUTO_INCREMENT PRIMARY KEY,
    action_tracker_id INT NOT NULL,
    organisation_id INT NOT NULL,
    checks LONGTEXT NOT NULL,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    status TINYINT NOT NULL DEFAULT 1
) ENGINE=InnoDB;

CREATE TABLE action_trackers_assignees (
    id INT AUTO_INCREMENT PRIMARY KEY,
    action_tracker_id INT NOT NULL,
    organisation_id INT NOT NULL,
    assigned_to INT NOT NULL,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    status TINYINT NOT NULL DEFAULT 1
) ENGINE=InnoDB;
