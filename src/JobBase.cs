/*
 * Carries a serializable Running flag and an unsignalled ManualResetEvent for waiting on a job;
 * only Running is serialized.
 */
using System.Runtime.Serialization;
using System.Threading;

namespace Rendario.Applications.Common
{
    [DataContract(IsReference = true)]
    public class JobBase
    {
        private ManualResetEvent finished;

        public JobBase()
        {
            Running = false;
            finished = new ManualResetEvent(false);
        }

        [DataMember]
        public bool Running { get; set; }

        public ManualResetEvent Finished
        {
            get
            {
                return finished;
            }
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // Deserialization skips the constructor, so without this the Finished event would be
            // null.
            this.finished = new ManualResetEvent(false);
        }
    }
}
