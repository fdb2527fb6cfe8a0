/*
 * Names the database back ends the data layer switches on.
 */
namespace BraroRo.Data
{	
	public enum DatabaseType
	{
		NONE,
		MSSQL,
		ORACLE,
		OLEDB
	}
}
