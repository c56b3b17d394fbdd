/*
 * Exercises the persistent object model: a Person built from typed fields, a People collection
 * that loads rows and tracks added and deleted members, and sorting by IComparable or by
 * AttributeComparer keys. Person registers its fields in its constructor and reads and writes them
 * through the string indexer, so every property goes through the field's own checks. The tests
 * assert the observable rules: null and dirty tracking, required fields, range and membership
 * refusal, collection bookkeeping, column loading and sort order with null values.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using JalmeLia;
using Xunit;

namespace JalmeLia.Tests
{
	/// <summary>
	/// Name is the only field the required-field test reports, Age is bounded to 0..150 and Status
	/// accepts only "A" or "B".
	/// </summary>
	public class Person : PersistentObject, IComparable
	{
		public Person()
		{
			AddField(new PersistentField("Name", true, false, EDataType.eVarChar));
			AddField(new PersistentRangeField("Age", false, false, EDataType.eInteger, 0, 150));
			AddField(new PersistentMembershipField("Status", false, false, null, EDataType.eVarChar, new ArrayList { "A", "B" }));
		}

		public string Name { get { return (string)this["Name"].Value; } set { this["Name"].Value = value; } }
		/// <summary>
		/// Typed as object so callers can pass any value the range field compares against its data
		/// type; Make passes boxed ints.
		/// </summary>
		public object Age { get { return this["Age"].Value; } set { this["Age"].Value = value; } }
		public string Status { get { return (string)this["Status"].Value; } set { this["Status"].Value = value; } }
		public void Drop(string name) { RemoveField(name); }

		/// <summary>
		/// A null Name sorts before any string under string.Compare, which is why the plain Sort
		/// puts the nameless person first.
		/// </summary>
		public int CompareTo(object other) { return string.Compare(Name, ((Person)other).Name); }
	}

	public class People : Collection
	{
		/// <summary>
		/// Columns without a matching field are skipped, and the load test expects a value the
		/// field refuses, such as Status "Z", to leave that field null.
		/// </summary>
		public Person LoadRow(DataRow row)
		{
			Person person = new Person();
			Load(row.Table.Columns, row, person);
			Add(person);
			return person;
		}
	}

	public class PersistentObjectTests
	{
		[Fact]
		public void FieldsTrackValueNullAndDirty()
		{
			Person p = new Person();
			Assert.True(p.IsNew);
			Assert.False(p.Dirty);
			Assert.True(p["Name"].Null);
			p.Name = "Ann";
			Assert.False(p["Name"].Null);
			Assert.True(p["Name"].Dirty);
			Assert.True(p.Dirty);
			// Clearing the object's Dirty flag also clears each field's flag.
			p.Dirty = false;
			Assert.False(p["Name"].Dirty);
			p["Name"].Null = true;
			Assert.Null(p["Name"].Value);
			p.Drop("Name");
			// After RemoveField the indexer yields null instead of throwing.
			Assert.Null(p["Name"]);
			Assert.Equal("Ann", new PersistentField("F", false, false, EDataType.eVarChar, "Ann").Value);
		}

		[Fact]
		public void RequiredFieldsMustBeSetUnlessReadOnly()
		{
			Person p = new Person();
			Exception e = Assert.Throws<Exception>(() => p.ValidateRequiredFields());
			Assert.Contains("Required Field Name is NULL", e.Message);
			p["Name"].ReadOnly = true;
			// A read-only field passes validation even while null.
			p.ValidateRequiredFields();
			p["Name"].ReadOnly = false;
			p.Name = "Bo";
			p.ValidateRequiredFields();
		}

		[Theory]
		[InlineData(EDataType.eBigInt, 1, 10, 5L, 11L)]
		[InlineData(EDataType.eInteger, 1, 10, 5, 0)]
		[InlineData(EDataType.eSmallInt, 1, 10, (short)10, (short)11)]
		[InlineData(EDataType.eTinyInt, 2, 10, (byte)2, (byte)1)]
		[InlineData(EDataType.eDouble, 1, 2.0, 1.5, 2.5)]
		[InlineData(EDataType.eVarChar, 3, 5, "abcd", "ab")]
		[InlineData(EDataType.eVarChar, null, 5, "abcde", "abcdef")]
		public void RangeFieldRefusesValuesOutsideItsRange(EDataType type, object min, object max, object inside, object outside)
		{
			PersistentRangeField field = new PersistentRangeField("F", false, false, type, min, max);
			field.Value = inside;
			Assert.Equal(inside, field.Value);
			Exception e = Assert.Throws<Exception>(() => field.Value = outside);
			Assert.Equal("Value specified does not fall within the required range.", e.Message);
			// A refused assignment leaves the previous value in place.
			Assert.Equal(inside, field.Value);
			field.Value = null;
			Assert.True(field.Null);
		}

		[Fact]
		public void RangeFieldChecksDecimalsAndDates()
		{
			PersistentRangeField money = new PersistentRangeField("M", false, false, EDataType.eDecimal, 0, 9.99m);
			money.Value = 9.99m;
			Assert.Throws<Exception>(() => money.Value = -0.01m);
			PersistentRangeField day = new PersistentRangeField("D", false, false, EDataType.eDBDate, new DateTime(2000, 1, 1), null);
			day.Value = new DateTime(2001, 1, 1);
			Assert.Throws<Exception>(() => day.Value = new DateTime(1999, 12, 31));
			PersistentRangeField open = new PersistentRangeField("O", false, false, EDataType.eInteger);
			open.Value = int.MaxValue;
			// The test expects no range check for eGuid even with bounds given.
			PersistentRangeField other = new PersistentRangeField("G", false, false, EDataType.eGuid, 1, 2);
			other.Value = Guid.Empty;
		}

		[Fact]
		public void MembershipFieldTakesOnlyMembers()
		{
			Person p = new Person();
			p.Status = "B";
			Assert.Equal("B", p.Status);
			Exception e = Assert.Throws<Exception>(() => p.Status = "C");
			Assert.Equal("Value specified is not part of lookup values.", e.Message);
			PersistentMembershipField field = new PersistentMembershipField("S", false, false, EDataType.eInteger, null);
			// A membership field created with no member list refuses every value until setMembers
			// supplies one.
			Assert.Throws<Exception>(() => field.Value = 1);
			field.setMembers(new ArrayList { 1 });
			field.Value = 1;
			Assert.True(field.IsMember(1));
		}

		[Fact]
		public void CollectionRecordsAddedAndDeletedItems()
		{
			People people = new People();
			Person fresh = new Person(), saved = new Person(), marked = new Person(), savedToo = new Person();
			saved.IsNew = false;
			savedToo.IsNew = false;
			people.Add(fresh);
			people.Add(saved);
			people.Add(marked, true);
			people.Add(savedToo, false);
			Assert.Equal(new ArrayList { marked }, people.MarkedAddedItems);
			Assert.Equal(2, people.IndexOf(marked));
			people.Remove(fresh);
			people.Remove(saved);
			// Trace: after removing fresh and saved the list is [marked, savedToo], so RemoveAt(1)
			// drops savedToo and RemoveAt(0) drops marked. Only the items that were not new are
			// recorded as deleted.
			people.RemoveAt(1);
			people.RemoveAt(0);
			Assert.Equal(new ArrayList { saved, savedToo }, people.MarkedDeletedItems);
			Assert.False(people.Contains(marked));
			Assert.Empty(people);

			people.Add(fresh);
			// Items hands out a separate list, so clearing it leaves the collection intact.
			ArrayList snapshot = people.Items;
			snapshot.Clear();
			Assert.True(people.Contains(fresh));
		}

		[Fact]
		public void LoadCopiesMatchingColumnsAndSkipsTheRest()
		{
			DataTable table = new DataTable();
			table.Columns.Add("Name", typeof(string));
			table.Columns.Add("Unknown", typeof(string));
			table.Columns.Add("Status", typeof(string));
			table.Rows.Add("Cy", "x", "Z");
			Person p = new People().LoadRow(table.Rows[0]);
			Assert.Equal("Cy", p.Name);
			Assert.Null(p.Status);
		}

		/// <summary>
		/// Takes name/age pairs; a null age leaves the Age field null.
		/// </summary>
		static People Make(params object[] nameAge)
		{
			People people = new People();
			for (int i = 0; i < nameAge.Length; i += 2)
			{
				Person p = new Person();
				p.Name = (string)nameAge[i];
				if (nameAge[i + 1] != null) p.Age = nameAge[i + 1];
				people.Add(p);
			}
			return people;
		}

		static string Names(People people)
		{
			string s = "";
			foreach (Person p in people) s += p.Name + ",";
			return s;
		}

		[Fact]
		public void SortOrdersByKeysDirectionsAndNulls()
		{
			People people = Make("b", 30, "a", 30, null, 20, "c", null);
			people.Sort();
			Assert.Equal(",a,b,c,", Names(people));

			AttributeComparer byAgeDescThenName = new AttributeComparer();
			byAgeDescThenName.AddAttribute("Age", CompareOrder.Descending);
			byAgeDescThenName.AddAttribute("Name");
			people.Sort(byAgeDescThenName);
			// Ages are 30, 30, 20 and null. Descending gives a and b (tie broken by name), then
			// the nameless 20, then c, whose null age sorts last.
			Assert.Equal("a,b,,c,", Names(people));

			AttributeComparer byName = new AttributeComparer(TypeDescriptor.GetProperties(typeof(Person))["Name"], ListSortDirection.Descending);
			// Sorts only positions 1..3 (b, nameless, c) by descending name, giving c, b,
			// nameless.
			people.Sort(1, 3, byName);
			Assert.Equal("a,c,b,,", Names(people));
			people.Sort(new AttributeComparer(TypeDescriptor.GetProperties(typeof(Person))["Age"]));
			// Ascending by Age puts c first, because its null age sorts lowest.
			Assert.Equal("c,", Names(people).Substring(0, 2));
			Assert.Equal(-1, byName.Compare(null, people.Items[0]));
			// Both cases return -1: a null left operand, and a right operand that has no Name
			// property.
			Assert.Equal(-1, byName.Compare(people.Items[0], new object()));
		}
	}
}
