/*
 * Extension methods on TreatmentObjectTypes.SortingModes that supply a display name, a
 * description, a comparison and an icon per sorting mode. The comparisons flip direction through a
 * factor of 1 or -1 and break ties by Name.
 */
using System;

using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
	public static class TreatmentObjectTypesExtensions
	{
		/// <summary>
		/// Gibt den Anzeigenamen der Sortierung zurück.
		/// </summary>
		/// <param name="mode">Der Wert der Sortierung</param>
		/// <returns>Der Anzeigename</returns>
		public static string DisplayName(this TreatmentObjectTypes.SortingModes mode)
		{
			switch (mode)
			{
				case TreatmentObjectTypes.SortingModes.None:
					return "none";
				case TreatmentObjectTypes.SortingModes.Name:
					return "name";
				case TreatmentObjectTypes.SortingModes.TimeCreated:
					return "time created";
				case TreatmentObjectTypes.SortingModes.TypeManagementOrder:
					return "type management order";
				default:
					// Modes without a case of their own fall back to their enum name.
					return mode.ToString();
			}
		}

		/// <summary>
		/// Gibt eine Beschreibung der Sortierung als Text zurück.
		/// </summary>
		/// <param name="mode">Der Wert der Sortierung</param>
		/// <returns>Ein Text als Beschreibung</returns>
		public static string Description(this TreatmentObjectTypes.SortingModes mode)
		{
			switch (mode)
			{
				case TreatmentObjectTypes.SortingModes.None:
					return "Do not sort treatment objects.";
				case TreatmentObjectTypes.SortingModes.Name:
					return "Sorts by name of the treatment objects.";
				case TreatmentObjectTypes.SortingModes.TimeCreated:
					return "Sorts by creation date and time of the objects.";
				case TreatmentObjectTypes.SortingModes.TypeManagementOrder:
					return "Sorts according to the order of the treatment object types assigned in the treatment object management.";
				default:
					return String.Empty;
			}
		}

		/// <summary>
		/// Gibt die Sortierfunktion für die entsprechende Methode zurück.
		/// </summary>
		/// <param name="Ascending">Ist das Sortierende Ascending (aufsteigend) vom Wert</param>
		public static Comparison<ITreatmentObject> ToComparer(this TreatmentObjectTypes.SortingModes mode, bool Ascending)
		{
			// The factor flips every comparison result. For example, an earlier T1 gives CompareTo
			// -1, which becomes 1 when descending, so the later object sorts first.
			int AscendingFactor = Ascending ? 1 : -1;

			switch (mode)
			{
				case TreatmentObjectTypes.SortingModes.TimeCreated:
					return (to1, to2) => {
						// The same reference, including two nulls, compares as equal.
						if (to1 == to2) return 0;
						if ((to1 == null) || (to2 == null)) return -AscendingFactor;

						DateTime T1 = to1.DateTime();
						DateTime T2 = to2.DateTime();

						if (T1 != T2) return AscendingFactor * T1.CompareTo(T2);
						// Objects with equal timestamps are ordered by Name, which gives a stable
						// order among them.
						return AscendingFactor * String.Compare(to1.Name, to2.Name);
					};
				case TreatmentObjectTypes.SortingModes.TypeManagementOrder:
					return (to1, to2) =>
					{
						if (to1 == to2) return 0;
						if ((to1 == null) || (to2 == null)) return -AscendingFactor;

						// The order is each object's position in
						// TreatmentObjectTypes.DefaultTypes, and objects of the same type are then
						// ordered by Name.
						Type[] T = TreatmentObjectTypes.DefaultTypes;
						int i1 = T.IndexOf(to1.GetType());
						int i2 = T.IndexOf(to2.GetType());

						if (i1 != i2) return AscendingFactor * i1.CompareTo(i2);
						return AscendingFactor * String.Compare(to1.Name, to2.Name);
					};
				default:
					// The default case covers None and Name, so even None returns a comparison by
					// Name.
					return (to1, to2) =>
					{
						if (to1 == to2) return 0;
						if ((to1 == null) || (to2 == null)) return -AscendingFactor;

						return AscendingFactor * String.Compare(to1.Name, to2.Name);
					};
			}
		}

		/// <summary>
		/// Gibt das zugehörige Bild für das entsprechende Sortierkriterium.
		/// </summary>
		/// <param name="Ascending">Ist das Sortierende Ascending (aufsteigend) vom Wert</param>
		public static System.Drawing.Icon ToIcon(this TreatmentObjectTypes.SortingModes mode, bool Ascending)
		{
			switch (mode)
			{
				// None shows a grey delete icon, and the other known modes pick an ascending or
				// descending icon.
				case TreatmentObjectTypes.SortingModes.None:
					return Resources.Icons.PreDef.DeleteGrey;
				case TreatmentObjectTypes.SortingModes.Name:
					return Ascending ? Resources.Icons.PreDef.SortAsc
						: Resources.Icons.PreDef.SortDesc;
				case TreatmentObjectTypes.SortingModes.TimeCreated:
					return Ascending ? Resources.Icons.PreDef.SortAscTime
						: Resources.Icons.PreDef.SortDecTime;
				case TreatmentObjectTypes.SortingModes.TypeManagementOrder:
					return Ascending ? Resources.Icons.PreDef.SortAscDoc
						: Resources.Icons.PreDef.SortDecDoc;
				default:
					return Resources.Icons.PreDef.Empty;
			}
		}
	}
}
