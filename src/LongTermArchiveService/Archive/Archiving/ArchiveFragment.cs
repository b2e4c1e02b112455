using System;

namespace LongTermArchiveService.Archive.Archiving
{
	/// <summary>
	/// Структура, определяющая положение во времени применительно к архиву.
	/// </summary>
	/// <remarks>
	/// Задается начальным временем FirstTime с метой FirstFilePosition в файле FileId по соответствующей сущности SourceId, а также конечным временем LastTime c метой LastFilePosition в файле LastFileId.
	/// </remarks>
	public class ArchiveFragment
	{
		/// <summary>
		/// GUID сущности ASD.Archive.ArchiveFragment.
		/// </summary>
		public Guid Id;
		/// <summary>
		/// GUID источника.
		/// </summary>
		public Guid SrcId;
		/// <summary> 
		/// Guid файла, на котором начинается фрагмент (самая левая в будущем времени AVI-мега запись или самая правая в прошлом времени AVI-мега запись найденная в кольцах). 
		/// </summary>
		public Guid FileId;
		/// <summary>
		/// Смещение начального времени.
		/// Смещение в миллисекундах от начала FileId до первой AVI-записи фрагмента.
		/// </summary>
		public long FirstFilePosition;
		/// <summary> 
		/// Guid файла, на котором заканчивается фрагмент (самая левая в прошлом времени AVI-мега запись или самая правая в будущем времени AVI-мега запись найденная в кольцах). 
		/// </summary>
		public Guid LastFileId;
		/// <summary>
		/// Смещение конечного времени.
		/// Смещение в миллисекундах от начала LastFileId до последней AVI-записи фрагмента.
		/// </summary>
		public long LastFilePosition;

		/// <summary>
		/// Id файла часа в базе, в котором записи перекрыты AVI-мегой которая определяет фрагмент.
		/// </summary>
		public Guid DbId;

		#region Свойства

		/// <summary>
		/// Статическое пустое свойство.
		/// </summary>
		public static ArchiveFragment Empty
		{
			// Each access builds a new instance, so changing the returned object never affects
			// later callers.
			get
			{
				// The empty fragment spans the widest range, minimum to maximum time, with every
				// id Guid.Empty and both positions zero.
				return new ArchiveFragment(Guid.Empty,
					Guid.Empty,
					Guid.Empty, 0, DateTimeUtils.MinDateTime,
					Guid.Empty, 0, DateTimeUtils.MaxDateTime, Guid.Empty);
			}
		}

		#endregion

		/// <summary>
		/// Время начала архивного фрагмента.
		/// </summary>
		public DateTime FirstTime = DateTimeUtils.MinDateTime;

		/// <summary>
		/// Время окончания архивного фрагмента.
		/// </summary>
		public DateTime LastTime = DateTimeUtils.MaxDateTime;


		/// <summary>
		/// LastFileId and DbId come from the lower-case parameters; the other fields share their
		/// parameter names, hence the this. qualifiers.
		/// </summary>
		public ArchiveFragment(Guid Id, Guid SrcId, Guid FileId, long FirstFilePosition, DateTime FirstTime,
			Guid lastFileId, long LastFilePosition, DateTime LastTime, Guid dbId)
		{
			this.Id = Id;
			this.SrcId = SrcId;
			this.FileId = FileId;
			this.FirstFilePosition = FirstFilePosition;
			this.FirstTime = FirstTime;
			this.LastFileId = lastFileId;
			this.LastFilePosition = LastFilePosition;
			this.LastTime = LastTime;
			this.DbId = dbId;
		}

		/// <summary>
		/// Field-by-field copy; the Guids and DateTimes are value types, so the copy shares no
		/// state with the source.
		/// </summary>
		public ArchiveFragment(ArchiveFragment frag)
		{
			this.Id = frag.Id;
			this.SrcId = frag.SrcId;
			this.FileId = frag.FileId;
			this.FirstFilePosition = frag.FirstFilePosition;
			this.FirstTime = frag.FirstTime;
			this.LastFileId = frag.LastFileId;
			this.LastFilePosition = frag.LastFilePosition;
			this.LastTime = frag.LastTime;
			this.DbId = frag.DbId;
		}

		/// <summary>
		/// Sets the same open time range as the field initializers, with every id Guid.Empty and
		/// both positions zero.
		/// </summary>
		public ArchiveFragment()
		{
			this.FirstTime = DateTimeUtils.MinDateTime;
			this.LastTime = DateTimeUtils.MaxDateTime;
		}

		/// <summary>
		/// Обновляет поля последняя позиция и последнее время.
		/// </summary>
		/// <param name="LastFilePosition">Последняя позиция</param>
		/// <param name="LastTime">Последнее время</param>
		/// <param name="lastFileId">Последний файл</param>
		public void Update(long LastFilePosition, DateTime LastTime, Guid lastFileId)
		{
			// Only the end of the fragment moves; its start file, position and time are left as
			// they are.
			this.LastFilePosition = LastFilePosition;
			this.LastTime = LastTime;
			this.LastFileId = lastFileId;
		}
	}
}
