/*
 * Holds the integer codes the native fingerprint library uses: status results, numeric limits and
 * event codes. A status of 0 means success. Failures are negative and grouped by hundreds by area,
 * while quality, match and enrollment results are small positive values. Nothing here is computed,
 * so each value must equal what the library returns or accepts. The enums in PrinoMex.DataTypes
 * repeat some of these values, and both places have to change together.
 */
using System;
using System.Linq;
using PrinoMex.DataTypes;

namespace PrinoMex
{
    /// <summary>
    /// Constants defined in Tellavel Fingerprint
    /// </summary>
    public static class Constants
    {
        #region Return codes

        /// <summary>
        /// Several result groups also use 0 (bad quality, no match, enrollment not ready), so a
        /// returned 0 can only be read by knowing which call produced it.
        /// </summary>
        public const int GR_OK = 0; // function succeeded

        //image quality
        public const int GR_BAD_QUALITY = 0;
        /// <summary>
        /// Quality runs from 0 to 2, worst to best, so a higher value means a better image.
        /// </summary>
        public const int GR_MEDIUM_QUALITY = 1;
        public const int GR_HIGH_QUALITY = 2;

        //match result
        public const int GR_MATCH = 1;
        public const int GR_NOT_MATCH = 0;
        public const int GR_DEFAULT_USED = 3;

        //template quality
        public const int GR_ENROLL_NOT_READY = 0;
        /// <summary>
        /// Levels 0 to 3 equal the ConsolidationStatus members NotReady to VeryGood, so a level
        /// casts straight to that enum; 4 has no named member there.
        /// </summary>
        public const int GR_ENROLL_SUFFICIENT = 1;
        public const int GR_ENROLL_GOOD = 2;
        public const int GR_ENROLL_VERY_GOOD = 3;
        public const int GR_ENROLL_MAX_LIMIT_REACHED = 4;

        // returns from low level functions
        public const int GR_ERROR_INITIALIZE_FAIL = -1; // generic error
        public const int GR_ERROR_CAPTURE_INITIALIZE_FAIL = -2;
        public const int GR_ERROR_NOT_INITIALIZED = -3;
        public const int GR_ERROR_NO_LICENSE_FOUND = -4;
        public const int GR_ERROR_NO_VALID_LICENSE = -5;

        // generic error codes
        public const int GR_ERROR_NULL_ARGUMENT = -6;
        public const int GR_ERROR_FAIL = -7;
        public const int GR_ERROR_ALLOC = -8;
        public const int GR_ERROR_PARAMETERS = -9;
        public const int GR_ERROR_EXPIRED_LICENSE = -10;

        //
        // GrFingerprint return codes
        //
        public const int GR_ERROR_WRONG_USE = -107;
        public const int GR_ERROR_EXTRACT = -108;
        public const int GR_ERROR_SIZE_OFF_RANGE = -109;
        public const int GR_ERROR_RES_OFF_RANGE = -110;
        public const int GR_ERROR_CONTEXT_NOT_CREATED = -111;
        public const int GR_ERROR_INVALID_CONTEXT = -112;
        public const int GR_ERROR_ERROR = -113;
        public const int GR_ERROR_NOT_ENOUGH_SPACE = -114;
        public const int GR_ERROR_BAD_QUALITY = -115;
        public const int GR_ERROR_PROCESSED_IMAGE_NOT_EXTRACTED = -116;
        public const int GR_ERROR_INVALID_TEMPLATE_FORMAT = -117;

        //
        // sensor capture return codes
        //
        public const int GR_ERROR_CONNECT_SENSOR = -201;
        public const int GR_ERROR_CAPTURING = -202;
        public const int GR_ERROR_CANCEL_CAPTURING = -203;
        public const int GR_ERROR_INVALID_ID_SENSOR = -204;
        public const int GR_ERROR_SENSOR_NOT_CAPTURING = -205;
        public const int GR_ERROR_INVALID_EXT = -206;
        public const int GR_ERROR_INVALID_FILENAME = -207;
        public const int GR_ERROR_INVALID_FILETYPE = -208;
        public const int GR_ERROR_SENSOR = -209;

        //
        // License-related error codes
        //
        public const int GR_ERROR_GET_HARDWARE_KEY = -301;
        public const int GR_ERROR_INTERNET_CONNECTION = -302;
        public const int GR_ERROR_BAD_REQUEST = -303;
        public const int GR_ERROR_INVALID_PRODUCT_KEY = -304;
        public const int GR_ERROR_INSUFFICIENT_CREDIT = -305;
        public const int GR_ERROR_NO_HARDWARE_BOUND = -306;
        public const int GR_ERROR_HTTP_AUTHORIZATION = -307;
        public const int GR_ERROR_WRONG_PRODUCT_KEY = -308;
        public const int GR_ERROR_INTERNAL_SERVER = -309;
        public const int GR_ERROR_WRITING_LICENSE_FILE = -310;
        public const int GR_ERROR_PK_NOT_LINKED = -311;
        public const int GR_ERROR_PK_NOT_APPROVED = -312;

        //
        // Memory allocation error codes
        //
        public const int GR_INVALID_MEMORY_ADDRESS = -401;
        public const int GR_ERROR_INSUFICIENT_MEMORY = -402;

        //
        // Others
        //
        public const int GR_ERROR_INVALID_CONVERSION = -501;
        public const int GR_ERROR_INVALID_IMAGE_FORMAT = -502;
        public const int GR_ERROR_CONVERSION = -503;
        public const int GR_ERROR_INVALID_TEMPLATE = -504;
        public const int GR_ERROR_CANNOT_OPEN_FILE = -505;

        //Segmentation
        public const int GR_ERROR_INVALID_IMAGE = -601;

        #endregion

        #region Events

        //finger events
        public const int GR_FINGER_UP = 10;
        /// <summary>
        /// 10 and 11 equal FingerEventType.FingerUp (0x0A) and FingerDown (0x0B), so the raw int a
        /// finger callback receives can be cast to the enum.
        /// </summary>
        public const int GR_FINGER_DOWN = 11;

        //status events
        public const int GR_PLUG = 21;
        /// <summary>
        /// Plug is 21 and unplug is 20, the same values as StatusEventType.SensorPlug (0x15) and
        /// SensorUnplug (0x14).
        /// </summary>
        public const int GR_UNPLUG = 20;

        #endregion

        #region Limits

        /// <summary>
        /// Accepted image sides range from 50 to 1280 pixels and resolutions from 125 to 1000; the
        /// defaults of 500 lie inside both ranges.
        /// </summary>
        public const int GR_MAX_IMAGE_WIDTH = 1280;
        public const int GR_MAX_IMAGE_HEIGHT = 1280;
        public const int GR_MAX_SIZE_TEMPLATE = 20000;
        public const int GR_MAX_RESOLUTION = 1000;
        public const int GR_MIN_IMAGE_WIDTH = 50;
        public const int GR_MIN_IMAGE_HEIGHT = 50;
        public const int GR_MIN_RESOLUTION = 125;

        /// <summary>
        /// Thresholds span 10 to 200; the presets below (25 to 80) and the default thresholds of 35
        /// and 20 all fall inside this span.
        /// </summary>
        public const int GR_MAX_THRESHOLD = 200;
        public const int GR_MIN_THRESHOLD = 10;

        /// <summary>
        /// Presets rise from 25 to 80, with the low-FRR names at the small end and the low-FAR
        /// names at the large end, because a higher threshold rejects more comparisons.
        /// </summary>
        public const int GR_VERYLOW_FRR = 25;
        public const int GR_LOW_FRR = 45;
        public const int GR_LOW_FAR = 60;
        public const int GR_VERY_LOW_FAR = 80;

        public const int GR_ROT_MIN = 0;
        public const int GR_ROT_MAX = 180;

        public const int GR_DEFAULT_RES = 500;
        public const int GR_DEFAULT_DIM = 500;

        /// <summary>
        /// Identification defaults to 35 and verification to 20, so identification needs a higher
        /// score before it reports a match.
        /// </summary>
        public const int GR_DEFAULT_IDEN_THRESHOLD = 35;
        public const int GR_DEFAULT_VERI_THRESHOLD = 20;

        public const int GR_IMAGE_NO_COLOR = 0x1FFFFFFF;

        public const int GR_ROLL_LEFT_TO_RIGHT = 1;
        public const int GR_ROLL_RIGHT_TO_LEFT = 2;
        #endregion
    }
}
