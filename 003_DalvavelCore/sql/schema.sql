-- issue 6: app options (update versions, auto-free mode)
CREATE TABLE app_option (
    name   VARCHAR(60)   NOT NULL PRIMARY KEY,  -- app_version_live, app_version_test, app_required, app_startup_only, autofree_mode
    value  NVARCHAR(200) NULL
);
