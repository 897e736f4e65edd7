using UnityEngine;

using System.Data;
using Mono.Data.Sqlite;

/// <summary>
/// Looks up game ids in the frontend's SQLite database.
/// </summary>
public class SQLiteObj : MonoBehaviour
{

    // the reference object of database connection and command
    SqliteConnection DatabaseConnection;
    SqliteCommand DatabaseCommand;

    SqliteDataReader reader;


    /// <summary>
    /// Prefix match on the given column. SQLite LIKE ignores ASCII case. The last matching row
    /// wins, and -1 means none matched.
    /// </summary>
    public int getGameID(string GameTag, string searchField)
    {
        int foundGameID = -1;
        // Relies on Start having created the connection first. It is closed, not disposed, after
        // each lookup, so the next lookup can open it again.
        try
        {
            DatabaseConnection.Open(); //Open connection to the database.       

            DatabaseCommand = DatabaseConnection.CreateCommand();

            // sql query to search for the game id
            string sql = "SELECT GAMEID FROM GAMES WHERE " + searchField + " LIKE @gameTag";


            DatabaseCommand.CommandText = sql;
            DatabaseCommand.Parameters.Add(new SqliteParameter("@gameTag", GameTag + "%"));

            // reader consists of all the matching game ids
            reader = DatabaseCommand.ExecuteReader();

            // a loop to obtain all values from the reader

            while (reader.Read())
            {
                // log the data in the console for testing

                Debug.Log("id: " + reader[0].ToString());
                foundGameID = reader.GetInt32(0);
            }


            return foundGameID;

        }
        finally
        {
            reader?.Dispose();
            DatabaseCommand?.Dispose();
            DatabaseConnection.Close();
        }
    }







    // Start is called before the first frame update
    void Start()
    {
        //create the connection on the first run
        string conn = "URI=file:../PUPDatabase.db";

        // The database path is relative to the working directory, one level above it.
        DatabaseConnection = new SqliteConnection(conn);
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
