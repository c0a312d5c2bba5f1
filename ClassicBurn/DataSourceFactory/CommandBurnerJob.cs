/*
 * Holds the settings of one burner job (type, source, disc type, password, volume label, copy
 * count and a DISCTOGI value) as plain get/set properties; JobGenerator.generateJob reads each of
 * them into the job's XML file.
 */
namespace ClassicQuaneMex.DataSourceFactory
{
    class CommandBurnerJob
    {
        private string type;
        private int discToGI = 0;
        private string source;
        private int discType;
        private string password;
        private string volumeLabel;
        /// <summary>
        /// Defaults to 1, so a job whose count is never set is written with burnnumber 1.
        /// </summary>
        private int burnNumber = 1;

        public string TYPE
        {
            set { this.type = value; }
            get { return this.type; }
        }

        public int BurnNumber
        {
            set
            {                
                // Setting the same value again leaves the field untouched; there is no other side
                // effect.
                if (this.burnNumber != value)
                {
                    this.burnNumber = value;
                }
            }
            get { return this.burnNumber; }
        }

        public int DISCTOGI
        {
            set { this.discToGI = value; }
            get { return this.discToGI; }
        }

        public string SOURCE
        {
            set { this.source = value; }
            get { return this.source; }
        }

        public int DISCTYPE
        {
            set { this.discType = value; }
            get { return this.discType; }
        }

        public string PASSWORD
        {
            set { this.password = value; }
            get { return this.password; }
        }

        public string VOLUMELABEL
        {
            set { this.volumeLabel = value; }
            get { return this.volumeLabel; }
        }
    }
}
