var plugins = {};
