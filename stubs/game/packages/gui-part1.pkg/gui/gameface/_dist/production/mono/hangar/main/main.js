/* stand-in: stock hangar script */
