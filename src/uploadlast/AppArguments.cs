/*
 * Holds the settings taken from the command line: local folder, remote URI, credentials, how many
 * remote files to keep and whether to add a time to the uploaded name. Each property only reads
 * and writes its backing field.
 */
namespace uploadlast
{
    class AppArguments
    {
        string LocalFolder_;
        string RemoteUri_;
        string User_;
        string Password_;
        int KeepFiles_;
        bool AddTimeStamp_;

        /// <summary>
        /// These defaults apply when -k or -t is absent: ten remote files are kept and no timestamp
        /// is added.
        /// </summary>
        public AppArguments()
        {
            KeepFiles = 10;
            AddTimeStamp = false;
        }

        public string LocalFolder
        {
            get { return LocalFolder_; }
            set { LocalFolder_ = value; }
        }

        public string RemoteUri
        {
            get { return RemoteUri_; }
            set { RemoteUri_ = value; }
        }

        public string User
        {
            get { return User_; }
            set { User_ = value; }
        }

        public string Password
        {
            get { return Password_; }
            set { Password_ = value; }
        }

        public int KeepFiles
        {
            get { return KeepFiles_; }
            set { KeepFiles_ = value; }
        }

        public bool AddTimeStamp
        {
            get { return AddTimeStamp_; }
            set { AddTimeStamp_ = value; }
        }
    }
}
