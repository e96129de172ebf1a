/*
 * Decodes one raw event-log record, read from the device's registers, into an EventLogData object
 * for commission version 2. The class also supplies the register addresses and sizes used to
 * locate the event cache and data channel. BuildEventLogEntryFromRegs checks the year, builds the
 * timestamp, joins two registers into a 32-bit value and chooses an argument layout by event ID.
 * Unlike CanalettoStateV1, each record carries this extra value.
 */
using System;

namespace ServiceTerminal.Data
{
	public class CanalettoStateV2 : CanalettoState
	{
		//Этот класс содержит состояние основных радиационных параметров, увязанных с кэшем записей журнала событий прибора.
		//Данный класс содержит описание кэша событий для коммиссионного номера 2.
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
		private const ushort EVENT_ENTRY_IDX_OFFSET		= 10;
		/// <summary>
		/// The value takes offsets 11 and 12, high word first, so a record needs 13 registers.
		/// </summary>
		private const ushort EVENT_ENTRY_UNITS_OFFSET	= 11;

		public override int CommissionVersion
		{
			get { return 2; }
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
			// This must cover offsets 0 through 12, since BuildEventLogEntryFromRegs reads
			// entry[12]; a shorter array throws IndexOutOfRangeException.
			get { return 13; }
		}

		public override EventLogData BuildEventLogEntryFromRegs(ushort[] entry)
		{
			DateTime	date;
			ushort		ID = entry[CanalettoStateV2.EVENT_ENTRY_ID_OFFSET];

			//если данных в реестрах нет, то явно их не валидизируем (год 65535 - невалидный)
			if (entry[CanalettoStateV2.EVENT_ENTRY_YEAR_OFFSET] > 3000
				|| entry[CanalettoStateV2.EVENT_ENTRY_YEAR_OFFSET] < 2000)
			{
				// Only years 2000 to 3000 inclusive pass; 1999 or 3001 yields null, so callers
				// must expect null for a slot.
				return null;
			}

			//если не смогли конвертировать год/месяц/день или часы/минуты/секунды - дату не валидизируем
			try
			{
				date =
					new DateTime(
						entry[CanalettoStateV2.EVENT_ENTRY_YEAR_OFFSET],
						entry[CanalettoStateV2.EVENT_ENTRY_MONTH_OFFSET],
						entry[CanalettoStateV2.EVENT_ENTRY_DAY_OFFSET],
						entry[CanalettoStateV2.EVENT_ENTRY_HOUR_OFFSET],
						entry[CanalettoStateV2.EVENT_ENTRY_MIN_OFFSET],
						entry[CanalettoStateV2.EVENT_ENTRY_SEC_OFFSET]);
			}
			catch (Exception)
			{
				// A date such as month 13 or 31 April keeps the record but with a default DateTime
				// of year 1.
				date = new DateTime();
			}

			// For example, entry[11]=0x0001 and entry[12]=0x0002 give 0x00010002, which is 65538.
			uint value =
					((uint)entry[CanalettoStateV2.EVENT_ENTRY_UNITS_OFFSET + 1] //порядок регистров обратный
						| ((uint)entry[CanalettoStateV2.EVENT_ENTRY_UNITS_OFFSET] << 16));

			EventLogData el_data;
			// Below 64 the sub-ID is the fifth argument; from 64 up it moves to the sixth, with
			// zero in the fifth.
			if (ID < 64)  //участок МЭД
				el_data = new EventLogData(
							0, //offset
							ID,
							date,
							entry[CanalettoStateV2.EVENT_ENTRY_IDX_OFFSET],
							entry[CanalettoStateV2.EVENT_ENTRY_SUBID_OFFSET],
							entry[CanalettoStateV2.EVENT_ENTRY_DATA1_OFFSET],
							entry[CanalettoStateV2.EVENT_ENTRY_DATA2_OFFSET],
							0, //SUBUNIT ID
							value); //actual value

			else //участок альфа
				el_data = new EventLogData(
							0, //offset
							ID,
							date,
							entry[CanalettoStateV2.EVENT_ENTRY_IDX_OFFSET],
							0,  //unit ID
							entry[CanalettoStateV2.EVENT_ENTRY_SUBID_OFFSET],
							entry[CanalettoStateV2.EVENT_ENTRY_DATA1_OFFSET],
							entry[CanalettoStateV2.EVENT_ENTRY_DATA2_OFFSET],
							value); //actual value

			return el_data;
		}
	}
}
