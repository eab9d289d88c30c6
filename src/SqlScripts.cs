/*
 * Keeps T-SQL batches as constants. One builds a scratch table for global configuration settings,
 * two rename a database to and from a _PRESERVE name, and two create or drop a database named KSW.
 */
namespace LanvoTro.Cleaner
{
    internal static class SqlScripts
    {
        /// <summary>
        /// Any earlier scratch table is dropped first, so each run starts with an empty one.
        /// </summary>
        public const string GlobalConfigurationMigration =
            "IF OBJECT_ID(N'dbo.GlobalConfiguration_MIGRATE') IS NOT NULL DROP TABLE dbo.GlobalConfiguration_MIGRATE;\n" +
            "CREATE TABLE dbo.GlobalConfiguration_MIGRATE (SettingName nvarchar(256) NOT NULL, SettingValue nvarchar(max) NULL);";

        public const string GlobalConfigurationMigration_Insert =
            "INSERT INTO dbo.GlobalConfiguration_MIGRATE (SettingName, SettingValue) VALUES (@settingName, @settingValue);";

        // {preserveDatabaseName} is filled in by Program.
        public const string LegacyDatabaseInstance_Preserve =
            "USE master;\n" +
            "ALTER DATABASE [{preserveDatabaseName}] MODIFY NAME = [{preserveDatabaseName}_PRESERVE];";

        public const string LegacyDatabaseInstance_DummyCreate =
            "IF DB_ID(N'KSW') IS NULL CREATE DATABASE [KSW];";

        public const string LegacyDatabaseInstance_DummyDrop =
            "IF DB_ID(N'KSW') IS NOT NULL DROP DATABASE [KSW];";

        public const string LegacyDatabaseInstance_Restore =
            "USE master;\n" +
            "ALTER DATABASE [{preserveDatabaseName}_PRESERVE] MODIFY NAME = [{preserveDatabaseName}];";
    }
}
