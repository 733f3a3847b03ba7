/*
 * Assigns numeric error codes by place value: module bands of 100,000 sit above the base of
 * 10,000,000, workflow sub-modules step by 10,000, and the codes inside them step by 1,000, 100 or
 * 1. Each code is built from its parent, so changing a parent shifts every child with it.
 */
namespace BelteVik.Helper.Exceptions
{
    public enum XExceptionCodeEnum
    {
        WELDEZO = 10_000_000,
        /// <summary>
        /// WELDEZO + 1,000,000 gives 11,000,000, the same value module 10 would get at 100,000 per
        /// module, so the workflow band ends below WELDEZO_APP_STATE at 11,100,000.
        /// </summary>
        WELDEZO_WORKFLOW = WELDEZO + 1 * 1000 * 1000,
        BWK_SCRIPT = WELDEZO_WORKFLOW + 01 * 10_000,  //SUB-MODULE-01
        SCIRPT_LOGIC_FAIL = BWK_SCRIPT + 1 * 1000,
        SCRIPT_STOPPED_BYUSER = BWK_SCRIPT + 1 * 1000 + 1,
        SCRIPT_ENGINEER_FAIL = BWK_SCRIPT + 1 * 1000 + 2,
        SCRIPT_COMPILE_FAIL = BWK_SCRIPT + 1 * 1000 + 3,

        BWK_IMAGER = WELDEZO_WORKFLOW + 02 * 10_000,  //SUB-MODULE-02
        IMG_CAMER = BWK_IMAGER + 01 * 1000,
        IMG_MOTION_MOVED = BWK_IMAGER + 02 * 1000,
        IMG_PROPROCESS = BWK_IMAGER + 03 * 1000,

        BWK_BIO = WELDEZO_WORKFLOW + 03 * 10_000,  //SUB-MODULE-03
        BIO_LIQUID = BWK_BIO + 01 * 1000,
        LIQUID_PUMP = BIO_LIQUID + 1 * 100,
        BIO_CHIPHOLDER = BWK_BIO + 02 * 1000,
        BIO_REAGENT_EMPTY = BWK_BIO + 03 * 1000,
        LIQUID_DISK = BWK_BIO + 04 * 1000,
        DISK_CONNECT_FAIL = LIQUID_DISK + 1 * 100,
        DISK_MOVE_FAIL = LIQUID_DISK + 1 * 100 + 1,
        DISK_SELECT_FAIL = LIQUID_DISK + 1 * 100 + 2,
        DISK_RESET_FAIL = LIQUID_DISK + 1 * 100 + 3,

        WELDEZO_APP_STATE = WELDEZO + 11 * 100_000,  //SUB-MODULE-11
        WELDEZO_BASECALL = WELDEZO + 12 * 100_000,  //SUB-MODULE-12
        WELDEZO_GUI_COMMUNICATE = WELDEZO + 13 * 100_000,  //SUB-MODULE-13
        WELDEZO_LIMS = WELDEZO + 14 * 100_000,  //SUB-MODULE-14
        WELDEZO_LED = WELDEZO + 15 * 100_000,  //SUB-MODULE-15
        WELDEZO_BARCODE_READER = WELDEZO + 16 * 100_000,  //SUB-MODULE-16
        WELDEZO_SENSOR = WELDEZO + 17 * 100_000,  //SUB-MODULE-17
        /// <summary>
        /// 1_1 is 11, so SSOR_VACUUM is 11,700,000 + 11,000 = 11,711,000.
        /// </summary>
        SSOR_VACUUM = WELDEZO_SENSOR + 1_1 * 10_00,
        SSOR_DOOR = WELDEZO_SENSOR + 1_2 * 10_00,
        SSOR_REAGENTPOS = WELDEZO_SENSOR + 1_3 * 10_00,
        SSOR_REAGENTNEEDLE = WELDEZO_SENSOR + 1_4 * 10_00,
        SSOR_TEMPERATURE = WELDEZO_SENSOR + 1_5 * 10_00,
        WELDEZO_INITIAL = WELDEZO + 18 * 100_000,  //SUB-MODULE-18
        WELDEZO_ABORTED_BY_USER = WELDEZO + 19 * 100_000, //SUB-MODULE-19 
        /// <summary>
        /// 191 * 10,000 gives 11,910,000, a value inside the 100,000-wide band that starts at
        /// WELDEZO_ABORTED_BY_USER.
        /// </summary>
        WELDEZO_NEGLIGIBLE = WELDEZO + 191 * 10_000,
    }
}
