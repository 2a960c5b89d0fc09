/*
 * Holds a set of string fields, mostly in pairs of a status string and its value, while the digest
 * group pairs its status with six related strings; as a struct, it is copied on assignment.
 */
namespace SWriter
{
    struct STResult_SQ713x
    {
        public string stStatus;
        public string stData;

        public string revisionStatus;
        public string revision;

        public string uidStatus;
        public string uid;

        public string tamperStatus;
        public string tamperLog;

        public string digestStatus;
        public string digestEncryCalDig;
        public string digestEncryOriDig;
        public string digestCheckLen;
        public string digestFailAction;
        public string digestCheckMode;
        public string digestCheckStatus;
    }
}
