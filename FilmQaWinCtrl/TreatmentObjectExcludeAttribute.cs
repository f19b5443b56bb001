/*
 * Marker attribute that applies to classes only and carries no data.
 */
using System;

namespace FilmQaWinCtrl
{
	[AttributeUsage(AttributeTargets.Class)]
	public class TreatmentObjectExcludeAttribute: Attribute
	{
		public TreatmentObjectExcludeAttribute(): base()
		{
		}
	}
}
