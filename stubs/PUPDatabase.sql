-- Stand-in for the frontend's database: the GAMES table with the columns the scripts read.
CREATE TABLE GAMES (GAMEID INTEGER PRIMARY KEY, ROM TEXT, TAGS TEXT);
