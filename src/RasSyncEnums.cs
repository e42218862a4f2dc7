/*
 * Defines the sync log's message categories and message ids, and an internal set of four path
 * codes.
 */
using ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.Services.RapidSync
{
	/// <summary>
	///     Message categories
	/// </summary>
	public enum RasLogMessageCategory
	{
		/// <summary>
		/// Categories sit on whole thousands, and every message id below lies between 1000 and 4999
		/// with a thousands digit matching one of them, as 2001 matches Warning and 4044 matches
		/// FatalError.
		/// </summary>
		Information = 1000,
		Warning = 2000,
		Error = 3000,
		FatalError = 4000
	}

	/// <summary>
	///     Message ids
	/// </summary>
	public enum RasLogMessageID
	{
		PI_ARG_NOT_GLOBAL_DATA = 2001,
		DATA_BAD_LOCALISED = 2002,

		DATA_HIDING = 2003,
		DATA_HIDDEN = 3004,

		DATA_NAME_CONFLICT = 3005,
		DATA_GLOBAL_CONFLICT = 3006,

		DATA_CREATED = 1007,

		DATA_CHANGED = 1008,
		DATA_REF_ADDED = 1009,
		DATA_REF_DELETED = 1010,

		PI_DELETED = 1011,
		PC_DELETED = 1014,

		PI_INSERTED = 1015,
		PC_INSERTED = 1018,

		PI_INSERTED_BEFORE = 1019,
		PC_INSERTED_BEFORE = 1022,

		PI_INSERTED_BEFORE_2 = 1023,
		PC_INSERTED_BEFORE_2 = 1026,

		PI_REPLACED = 1027,
		PC_REPLACED = 1030,

		PI_REPLACED_2 = 1031,
		PC_REPLACED_2 = 1034,

		NOT_PI = 2035,
		NOT_PC = 2038,

		PI_ARG_DELETED = 1039,

		PI_ARG_ADDED = 1040,
		PI_ARG_REPLACED = 1041,
		PI_ARG_REPLACED_2 = 1042,
		PI_ARG_CHANGED = 1043,

		MODULE_READONLY = 4044,
		MODULE_CREATED = 1045,
		MODULE_NOT_EXIST = 4046,

		ROUTINE_CREATED = 1047,
		ROUTINE_NOT_EXIST = 4048,

		PATH_CREATED = 1049,
		PATH_NOT_EXIST = 4050,

		SYNC_STARTED = 1051,
		SYNC_COMPLETED = 1052,
		SYNC_ABORTED = 4053,

		MODULE_NOT_CREATED = 4054,

		DATA_REMOVED_LATER_INSERT = 1055,
		DATA_FOUND_OTHER_GLOBAL = 1056,
		DATA_MODULE_NOT_EXIST = 1057,

		/// <summary>
		/// Some ids share their last three digits, such as 1055 and 4055 or 1007 and 3007, so only
		/// the full value tells them apart.
		/// </summary>
		ROUTINE_NOT_CREATED = 4055,
		ROUTINE_GLOBAL_CONFLICT = 3007,
		MODULE_GLOBAL_CONFLICT = 3008,
		MODULE_NOT_SEMANTIC_CORRECT = 4056,

		IDENTIFIER_TOO_LONG = 4057,

		MODULE_CANNOT_OPEN = 3050,

		DATA_ARRAY = 2058
	}

	/// <summary>
	///     Four different paths to a sync.
	/// </summary>
	internal enum RasPathCode
	{
		/// <summary>
		/// With no explicit values these take 0 to 3 in order, making path_0 the enum's default.
		/// </summary>
		path_0,
		path_n,
		path_w,
		path_nw
	}
}
