/*
 * Verification contract: scores the current capture against a profile and raises OnImage for each
 * capture.
 */
using System;
using PrinoMex.DataTypes;
using DotNetSample.Models;

namespace DotNetSample.Controllers
{
    public interface VerifyController : CaptureCapableController
    {
        int Verify(String profileId);

        event OnImage OnImage;
    }
}
