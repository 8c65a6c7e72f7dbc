/*
 * Accepts the id of the profile whose stored template serves as the reference.
 */
using System;

namespace DotNetSample
{
    public interface CanReceiveReferenceTemplate
    {
        void SetProfileId(String id);
    }
}
