using System;

namespace uploadlast
{
    /// <summary>
    /// One entry of the remote folder's listing. LastModified stays DateTime.MinValue until the
    /// server's timestamp is read.
    /// </summary>
    class RemoteFile
    {
        string Name_;
        DateTime LastModified_;

        public RemoteFile(string Name)
        {
            this.Name = Name;
            LastModified = DateTime.MinValue;
        }

        public string Name
        {
            get { return Name_; }
            set { Name_ = value; }
        }

        public DateTime LastModified
        {
            get { return LastModified_; }
            set { LastModified_ = value; }
        }
    }
}
