/*
 * Unpacks a three-item object array into message type, request code and request id; the items must
 * be boxed ints and a GUID string.
 */
using System;

namespace dalledex.DM_Commands
{
    public class StreamRequest
    {
        public int messageType;
        public int requestCode;
        public Guid requestId;

        public StreamRequest(object[] objRequest)
        {
            this.messageType = (int)objRequest[0];
            this.requestCode = (int)objRequest[1];
            this.requestId = Guid.Parse((string)objRequest[2]);
        }
    }
}
