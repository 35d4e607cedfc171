CREATE TABLE monitored_wells (well TEXT PRIMARY KEY);
-- time is ISO-8601 text; every REAL column is a curve, named as in the table.
CREATE TABLE well_logs (well TEXT, time TEXT, depth REAL, spp REAL, hookload REAL);
CREATE TABLE warnings (well TEXT, time TEXT, rule TEXT, message TEXT);
