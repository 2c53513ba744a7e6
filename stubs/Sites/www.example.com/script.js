var example = { title: "Example page", count: 2 };
