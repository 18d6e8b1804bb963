/*
 * Carries a fixed set of schema update parameters: the source and target schema versions, the
 * target suite name, source and target Dms values and two ResetWhatsNew values. The properties are
 * set only by the constructor.
 */
namespace Evmelix.Update
{
	class SchemaSettings
	{
		public int SchemaVersionFrom { get; private set; }
		public int SchemaVersionTo { get; private set; }
		public int DmsFrom { get; private set; }
		public int DmsTo { get; private set; }
		public string SchemaSuiteTo { get; private set; }
		public int ResetWhatsNewSchemaMD { get; private set; }
		public int ResetWhatsNewSchemaPS { get; private set; }

		/// <summary>
		/// The argument order differs from the property order: the suite name comes third, before
		/// the Dms pair.
		/// </summary>
		public SchemaSettings(int schemaVersionFrom, int schemaVersionTo, string schemaSuiteTo, int dmsFrom, int dmsTo, int resetWhatsNewSchemaMD, int resetWhatsNewSchemaPS)
		{
			SchemaVersionFrom = schemaVersionFrom;
			SchemaVersionTo = schemaVersionTo;
			SchemaSuiteTo = schemaSuiteTo;
			DmsFrom = dmsFrom;
			DmsTo = dmsTo;
			ResetWhatsNewSchemaMD = resetWhatsNewSchemaMD;
			ResetWhatsNewSchemaPS = resetWhatsNewSchemaPS;
		}
	}
}
