/*
 * Plain data holders with no behavior: one for a stored file's metadata and download details, one
 * for a user's identity and enabled flag.
 */
using System;

namespace Alvorio.ICPSDK.Entities
{
    public class FileDetail
    {
        public string FileKey { get; set; }
        public string FileName { get; set; }
        public string ContentType { get; set; }
        public long FileSize { get; set; }
        public string Hash { get; set; }

        public string AppKey { get; set; }
        public DateTime UploadDate { get; set; }
        public int DownLoadNum { get; set; }
        public int IsOpen { get; set; }
        public string TypeNum { get; set; }
        public string ExtraData { get; set; }
        public string PjProgress { get; set; }
    }

    public class UserDetail
    {
        /// <summary>
        /// The setters are internal, so code outside this assembly can read a UserDetail's fields
        /// but only this assembly can fill them.
        /// </summary>
        public string UserGuid { get; internal set; }
        public string RGUserGuid { get; internal set; }
        public string LoginID { get; internal set; }
        public string UserType { get; internal set; }
        public string DispName { get; internal set; }
        public int IsEnabled { get; internal set; }
    }
}
