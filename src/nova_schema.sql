-- The game database that sql and MainWindow read. Every column is read with a cast, so fill
-- each one: empty text rather than NULL.
CREATE TABLE games (
	id INTEGER PRIMARY KEY,
	game_title TEXT,
	game_year TEXT,
	game_publisher TEXT,
	game_path TEXT,
	game_loader TEXT
);

CREATE TABLE taps (
	tap_id INTEGER PRIMARY KEY,
	game_id INTEGER,
	filename TEXT,
	filesize INTEGER,
	sha256 TEXT,
	cassette_scan TEXT,
	tape_index INTEGER,
	side_index INTEGER,
	side_postfix TEXT
);
