/*
 * Lists provider-neutral column and parameter types, which PamDBParameterCollection maps to each
 * provider's own type before adding parameters.
 */
namespace BraroRo.Data
{
    public enum FieldType
    {
        /// <summary>
        /// The trailing numbers match the implicit enum values, so inserting or reordering a member
        /// changes the value of every member after it.
        /// </summary>
        INTEGER,           //0
        LONGINT,           //1  
        FLOAT,             //2
        BOOLEAN,           //3
        VARCHAR,           //4
        LONGVARCHAR,       //5
        CHAR,              //6
        DATE,              //7
        SMALLDATE,         //8
        TEXT,              //9
        SMALLINT,          //10  
        CURSOR,            //11
        VARBINARY,         //12
		INTEGER_IDENTITY,  //13  
		LONGINT_IDENTITY,  //14  
		SMALLINT_IDENTITY, //15 
		NUMERIC_IDENTITY,  //16  
		BLOB,              //17
        DECIMAL,           //18
        NVARCHAR,          //19
        NTEXT,             //20 
        NCHAR              //21
    }
}
