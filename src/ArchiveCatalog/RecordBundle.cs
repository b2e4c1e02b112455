/*
 * Holds one catalog record as thirteen values that are fixed when the object is built. The
 * constructor stores each argument through a private setter, and the public getters hand those
 * stored values back unchanged. The only behaviour beyond storage is GetItems, which passes the
 * record's id to its stored status object to get a read-only list of keys.
 */
using System;
using System.Collections.ObjectModel;

// ReSharper disable RedundantUsingDirective
// ReSharper disable ConvertToConstant.Local
// ReSharper disable ConvertToConstant.Local
// ReSharper disable RedundantNameQualifier
// ReSharper disable InconsistentNaming
// ReSharper disable CheckNamespace
// ReSharper disable RedundantNameQualifier
// ReSharper disable InconsistentNaming
// ReSharper disable RedundantNameQualifier
// ReSharper disable InconsistentNaming
// ReSharper disable BuiltInTypeReferenceStyle
// ReSharper disable RedundantUsingDirective
#pragma warning disable 1591
namespace ArchiveCatalog {	internal class RecordBundle 	{		private System.Guid id;
		public System.Guid GetId()
		{
			return id;
		}
		/// <summary>
		/// All setters are private, so outside code can set a field only by passing its value to
		/// the constructor.
		/// </summary>
		private void SetId(System.Guid value)
		{
			id = value;
		}
		private Heading title;
		public Heading GetTitle()
		{
			return title;
		}
		private void SetTitle(Heading value)
		{
			title = value;
		}
		private OwnerInfo owner;
		public OwnerInfo GetOwner()
		{
			return owner;
		}
		private void SetOwner(OwnerInfo value)
		{
			owner = value;
		}
		private CategoryInfo category;
		public CategoryInfo GetCategory()
		{
			return category;
		}
		private void SetCategory(CategoryInfo value)
		{
			category = value;
		}
		private StatusInfo status;
		public StatusInfo GetStatus()
		{
			return status;
		}
		private void SetStatus(StatusInfo value)
		{
			status = value;
		}
		private Classification classification;
		public Classification GetClassification()
		{
			return classification;
		}
		private void SetClassification(Classification value)
		{
			classification = value;
		}
		private SourceRef source;
		public SourceRef GetSource()
		{
			return source;
		}
		private void SetSource(SourceRef value)
		{
			source = value;
		}
		private TargetRef target;
		public TargetRef GetTarget()
		{
			return target;
		}
		private void SetTarget(TargetRef value)
		{
			target = value;
		}
		private GroupInfo group;
		public GroupInfo GetGroup()
		{
			return group;
		}
		private void SetGroup(GroupInfo value)
		{
			group = value;
		}
		private TagSet tags;
		public TagSet GetTags()
		{
			return tags;
		}
		private void SetTags(TagSet value)
		{
			tags = value;
		}
		private DetailText detail;
		public DetailText GetDetail()
		{
			return detail;
		}
		private void SetDetail(DetailText value)
		{
			detail = value;
		}
		/// <summary>
		/// The rank is a plain int with no range check, so negative or zero values are stored as
		/// given.
		/// </summary>
		private int rank;
		public int GetRank()
		{
			return rank;
		}
		private void SetRank(int value)
		{
			rank = value;
		}
		private NoteText note;
		public NoteText GetNote()
		{
			return note;
		}
		private void SetNote(NoteText value)
		{
			note = value;
		}
		/// <summary>
		/// Arguments are matched by position, so callers pass note before rank and detail, unlike
		/// the field order. No argument is checked for null.
		/// </summary>
		public RecordBundle(System.Guid id, Heading title, OwnerInfo owner, CategoryInfo category, StatusInfo status, Classification classification, SourceRef source, TargetRef target, GroupInfo group, TagSet tags, NoteText note, int rank, DetailText detail)
		{
			SetId(id);
			SetTitle(title);
			SetOwner(owner);
			SetCategory(category);
			SetStatus(status);
			SetClassification(classification);
			SetSource(source);
			SetTarget(target);
			SetGroup(group);
			SetTags(tags);
			SetDetail(detail);
			SetRank(rank);
			SetNote(note);
		}
		/// <summary>
		/// Computes nothing itself: it asks the stored status object for the keys that belong to
		/// this id. If status was constructed as null, this call throws NullReferenceException.
		/// </summary>
		public ReadOnlyCollection<ArchiveKey2> GetItems()
		{
			return GetStatus().pO8MoH9Dpg(GetId());
		}
	}}
#pragma warning restore 1591
