/* stand-in: stock battle script */
