/*
 * Configures a project upload that validates an incremental sync. It fixes the schema to
 * Incremental and the task type to validation, keeps the base push of changes, and leaves the
 * preparation, changes-uploaded and completion hooks empty.
 */
using FTM.Sync.Data;
using FTM.Sync.Manager;
using FTM.Sync.Shared;
using FTM.Shared;


namespace FTM.Sync.Manager

{
    internal class IncrementalValidateUpload : ProjectUpload
    {
        internal IncrementalValidateUpload(Project project)
            : base(project, null, null)
        {
            this.schemaType = SchemaType.Incremental;
            syncState.TaskType = SyncType.ValidateIncrementalUpload;
        }

        protected override void ChangesUploaded()
        {
        }

        protected override void PrepareImport()
        {
        }

        protected override void PushChanges()
        {
            base.PushChanges();
        }

        protected override void UploadComplete()
        {
        }

    }
}
