using System;

namespace ServiceTerminal.Data
{
	/// <summary>
	/// Register layout of one event-log record for commission version 1: 11 registers per record,
	/// 1024 records in the cache, no measured-value registers.
	/// </summary>
	public class CanalettoStateV1 : CanalettoState
	{
		//Этот класс содержит состояние основных радиационных параметров, увязанных с кэшем записей журнала событий прибора.
		//Данный класс содержит описание кэша событий для коммиссионного номера 1 (выпуск для заказчика).

		private const ushort EVENT_ENTRY_DAY_OFFSET		= 0;
		private const ushort EVENT_ENTRY_MONTH_OFFSET	= 1;
		private const ushort EVENT_ENTRY_YEAR_OFFSET	= 2;
		private const ushort EVENT_ENTRY_HOUR_OFFSET	= 3;
		private const ushort EVENT_ENTRY_MIN_OFFSET		= 4;
		private const ushort EVENT_ENTRY_SEC_OFFSET		= 5;
		private const ushort EVENT_ENTRY_ID_OFFSET		= 6;
		private const ushort EVENT_ENTRY_SUBID_OFFSET	= 7;
		private const ushort EVENT_ENTRY_DATA1_OFFSET	= 8;
		private const ushort EVENT_ENTRY_DATA2_OFFSET	= 9;
		/// <summary>
		/// Record index within the cache; also exposed as EVENT_CACHE_IDX_OFFSET.
		/// </summary>
		private const ushort EVENT_ENTRY_IDX_OFFSET		= 10;

		public override int CommissionVersion
		{
			get { return 1; }
		}

		public override ushort EVENT_CACHE_SELECT_START_IDX_ADDR_H
		{
			get { return 9046; }
		}

		public override ushort EVENT_CACHE_START_ADDR_I
		{
			get { return 1000; }
		}

		public override ushort DATA_CHANNEL_ADDR_H
		{
			get { return 9010; }
		}

		public override ushort DATA_CHANNEL_LEN_ADDR_H
		{
			get { return 9011; }
		}

		public override ushort DATA_START_ADDR_I
		{
			get { return 6999; }
		}

		public override ushort EVENT_CACHE_IDX_OFFSET
		{
			get { return EVENT_ENTRY_IDX_OFFSET; }
		}

		public override ushort EVENT_LOG_LENGTH
		{
			get { return 1024; }
		}

		public override ushort EVENT_LOG_ENTRY_LENGTH
		{
			get { return 11; }
		}

		/// <summary>
		/// Expects at least 11 registers in entry; a shorter array throws IndexOutOfRangeException.
		/// Returns null when the year lies outside 2000..3000, e.g. an unwritten record reading
		/// 65535.
		/// </summary>
		public override EventLogData BuildEventLogEntryFromRegs(ushort[] entry)
		{
			DateTime date;
			ushort ID = entry[CanalettoStateV1.EVENT_ENTRY_ID_OFFSET];

			//если данных в реестрах нет, то явно их не валидизируем (год 65535 - невалидный)
			if (entry[CanalettoStateV1.EVENT_ENTRY_YEAR_OFFSET] > 3000
				|| entry[CanalettoStateV1.EVENT_ENTRY_YEAR_OFFSET] < 2000)
			{
				return null;
			}

			//если не смогли конвертировать год/месяц/день или часы/минуты/секунды - дату не валидизируем
			try
			{
				// Year passes the range check but month, day or time may still be out of range,
				// e.g. month 13 or hour 24; the constructor then throws.
				date =
					new DateTime(
						entry[CanalettoStateV1.EVENT_ENTRY_YEAR_OFFSET],
						entry[CanalettoStateV1.EVENT_ENTRY_MONTH_OFFSET],
						entry[CanalettoStateV1.EVENT_ENTRY_DAY_OFFSET],
						entry[CanalettoStateV1.EVENT_ENTRY_HOUR_OFFSET],
						entry[CanalettoStateV1.EVENT_ENTRY_MIN_OFFSET],
						entry[CanalettoStateV1.EVENT_ENTRY_SEC_OFFSET]);
			}
			catch (Exception)
			{
				// An undecodable date becomes DateTime.MinValue instead of dropping the record, so
				// its ID and data are still reported.
				date = new DateTime();
			}

			EventLogData el_data;
			// IDs below 64 put SUBID in the unit slot; IDs 64 and above put it one slot later, in
			// the subunit slot, with the unit set to 0.
			if (ID < 64)  //участок МЭД
				el_data = new EventLogData(
							0, //offset
							ID,
							date,
							entry[CanalettoStateV1.EVENT_ENTRY_IDX_OFFSET],
							entry[CanalettoStateV1.EVENT_ENTRY_SUBID_OFFSET],
							entry[CanalettoStateV1.EVENT_ENTRY_DATA1_OFFSET],
							entry[CanalettoStateV1.EVENT_ENTRY_DATA2_OFFSET],
							0, //SUBUNIT ID
							0); //actual value

			else //участок альфа
				el_data = new EventLogData(
							0, //offset
							ID,
							date,
							entry[CanalettoStateV1.EVENT_ENTRY_IDX_OFFSET],
							0,  //unit ID
							entry[CanalettoStateV1.EVENT_ENTRY_SUBID_OFFSET],
							entry[CanalettoStateV1.EVENT_ENTRY_DATA1_OFFSET],
							entry[CanalettoStateV1.EVENT_ENTRY_DATA2_OFFSET],
							0); //actual value

			return el_data;
		}
	}
}
