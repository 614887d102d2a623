/*
 * Holds a database result as an optional name-to-object dictionary and an optional DataSet; the
 * constructors set either, both or neither and leave the rest null.
 */
using System.Collections.Generic;
using System.Data;

namespace JalvaDor.DB
{
    public class DataResult
    {
        public Dictionary<string, object> pms;
        public DataSet data;

        public DataResult() { }

        public DataResult(Dictionary<string, object> pms)
        {
            this.pms = pms;
        }

        public DataResult(DataSet data)
        {
            this.data = data;
        }
        public DataResult(Dictionary<string, object> pms, DataSet data)
        {
            this.pms = pms;
            this.data = data;
        }
    }
}
